/*
 * Handles shipping-mark and waybill requests: it checks the caller's token, stamps user and
 * company details onto the posted model, passes it to WayBillDALHelper, and returns the outcome as
 * an HttpResponseModel serialized to JSON. Every action first sets code to Fail and switches to
 * Success only after the DAL reports success, so an early return, a false result or a caught
 * exception all leave a failed response. Most actions accept either an internal or an external
 * session. The internal check runs first, and the external check runs only when it fails. The
 * company name comes from the request URL through CommonCache; it is stamped on the user or model,
 * and for imports it decides which importer runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.IO.Compression;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.DAL;
using log4net;
namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 运单
    /// </summary>
    public partial class WayBillController: ApiController
    {
        /// <summary>
        /// 导入唛头
        /// </summary>
        /// <param name="channelNo"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ImportShippingMarks(ChannelNo channelNo)
        {
            // The response stays Fail unless the DAL returns true, so a false result gives a
            // failed response with no message.
            HttpResponseModel rep = new HttpResponseModel();
            rep.code = HttpResponseCode.Fail;

            UserSession user = new UserSession();
            try
            {
                // Only internal sessions pass here; a token that is valid only through the
                // external check is rejected, unlike in ImportShippingMarks_PC.
                if (!CommonFunctionHelper.ValidSession(channelNo.Token, out user))
                {
                    rep.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(rep);
                }
                // The company name is resolved from the lower-cased request URL, so the same token
                // can act for different companies depending on the address the request was sent
                // to.
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                channelNo.CreaterId = user.UserId;

                bool res = WayBillDALHelper.ImportShippingMarks(channelNo, user);
                if (res)
                {
                    rep.code = HttpResponseCode.Success;
                    rep.msg = "导入唛头成功！";
                }
            }
            catch (Exception e)
            {
                // A failure is reported only through the message; this action writes no error log
                // entry.
                rep.msg = string.Format("导入唛头失败：{0}！", e.Message);
            }

            return Json(rep);
        }


        /// <summary>
        /// 导入唛头
        /// </summary>
        /// <param name="channelNo"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ImportShippingMarks_PC(ChannelNo channelNo)
        {
            // Follows the same steps as ImportShippingMarks, but it also accepts external tokens
            // and does not resolve a company name. It passes only the model to the DAL, so
            // CreaterId is the only trace of the caller.
            HttpResponseModel rep = new HttpResponseModel();
            rep.code = HttpResponseCode.Fail;

            UserSession user = new UserSession();
            try
            {
                // The external check runs only when the internal one fails, and whichever check
                // succeeds leaves its session in user.
                if (!CommonFunctionHelper.ValidSession(channelNo.Token, out user)
                    && !CommonFunctionHelper.ExternalValidSession(channelNo.Token, out user)
                    )
                {
                    rep.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(rep);
                }
                channelNo.CreaterId = user.UserId;

                bool res = WayBillDALHelper.ImportShippingMarks_PC(channelNo);
                if (res)
                {
                    rep.code = HttpResponseCode.Success;
                    rep.msg = "导入唛头成功！";
                }
            }
            catch (Exception e)
            {
                rep.msg = string.Format("导入唛头失败：{0}！", e.Message);
            }

            return Json(rep);
        }

        /// <summary>
        /// 修改唛头
        /// </summary>
        /// <param name="shippingMarksModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyShippingMarks(ShippingMarksModel shippingMarksModel)
        {
            // Updates a shipping mark after stamping who changed it, when, and for which company.
            // Errors are also written to the error log.
            HttpResponseModel rep = new HttpResponseModel();
            rep.code = HttpResponseCode.Fail;

            UserSession user = new UserSession();
            try
            {
                // An internal caller is recorded as ModifierId. A token that passes only the
                // external check sets CreaterId to 1 instead and leaves ModifierId as posted.
                if (!CommonFunctionHelper.ValidSession(shippingMarksModel.Token, out user))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(shippingMarksModel.Token, out user))
                    {
                        rep.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(rep);
                    }
                    shippingMarksModel.CreaterId = 1;
                }
                else
                {
                    shippingMarksModel.ModifierId = user.UserId;
                }
                // The modify time is the server's local time, formatted as a string by the current
                // culture.
                shippingMarksModel.ModifyDate = DateTime.Now.ToString();
                // Ticket carries the company name resolved from the URL into the DAL update.
                shippingMarksModel.Ticket = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool res = WayBillDALHelper.ModifyShippingMarks(shippingMarksModel);
                if (res)
                {
                    rep.code = HttpResponseCode.Success;
                    rep.msg = "修改唛头成功！";
                }
            }
            catch (Exception e)
            {
                rep.msg = string.Format("修改唛头失败：{0}！", e.Message);
                // Besides the message, the exception detail is logged under the
                // ModifyShippingMarks error type together with the session that was resolved.
                CommonController.WriteErroLog(user, ErrorLogType.ModifyShippingMarks, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }

            return Json(rep);
        }


        /// <summary>
        /// 查询唛头
        /// </summary>
        /// <param name="shippingMarksModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryShippingMarks(ShippingMarksModel shippingMarksModel)
        {
            // Full list query: not the dropdown variant, and pick-up records are included through
            // the default of searchPickUp.
            return QueryShippingMarks(shippingMarksModel, false);

        }

        /// <summary>
        /// 查询唛头bydropdownlist
        /// </summary>
        /// <param name="shippingMarksModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryMarksInfo(ShippingMarksModel shippingMarksModel)
        {
            // Dropdown variant of the shared query; pick-up records are still included.
            return QueryShippingMarks(shippingMarksModel, true);

        }


        /// <summary>
        /// 查询唛头
        /// </summary>
        /// <param name="shippingMarksModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryShippingMarksNoPickUp(ShippingMarksModel shippingMarksModel)
        {
            // This is the only public entry that passes searchPickUp as false.
            return QueryShippingMarks(shippingMarksModel, false, false);
        }

        /// <summary>
        /// 查询唛头
        /// </summary>
        /// <param name="shippingMarksModel"></param>
        /// <returns></returns>
        private IHttpActionResult QueryShippingMarks(ShippingMarksModel shippingMarksModel, bool searchByDropDownList, bool searchPickUp = true)
        {
            // Shared body of the three query actions. Both flags are passed unchanged to
            // WayBillDALHelper.QueryShippingMarks, and paging is applied afterwards in memory on
            // the returned list.
            HttpResponseModel rep = new HttpResponseModel();
            rep.code = HttpResponseCode.Fail;

            UserSession user = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(shippingMarksModel.Token, out user)
                    && !CommonFunctionHelper.ExternalValidSession(shippingMarksModel.Token, out user)
                    )
                {
                    rep.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(rep);
                }

                // The internal check is repeated into a throwaway session only to tell internal
                // callers from external ones; only internal callers go through the sales
                // restriction below.
                UserSession tempUser = new UserSession();
                if (CommonFunctionHelper.ValidSession(shippingMarksModel.Token, out tempUser))
                {
                    //需要考虑销售可以查看自己的和下属的单据
                    StaffModel search = new StaffModel();
                    search.Id = user.UserId;
                    // Looks up the caller's staff record by user id. If the first record returned
                    // has any post whose name contains 销售, SaleerId is set to the caller so the
                    // DAL narrows the results. A null or empty staff result leaves the query
                    // unrestricted.
                    var staffInfo = UserDALHelper.QueryStaffInfo(search, null);
                    bool showMarked = false;
                    if (staffInfo != null && staffInfo.Count > 0)
                    {
                        for (int i = 0; i < staffInfo[0].Post.Count; i++)
                        {
                            if (staffInfo[0].Post[i].PostName.Contains("销售"))
                            {
                                showMarked = true;
                                break;
                            }
                        }
                    }
                    if (showMarked)
                    {
                        shippingMarksModel.SaleerId = user.UserId;
                    }
                }
                // user here is the session from whichever check succeeded, so external callers
                // also get the company name resolved from the URL.
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                List<ShippingMarksModel> res = WayBillDALHelper.QueryShippingMarks(shippingMarksModel, user, searchByDropDownList, searchPickUp);
                //用户端的话前端size传一个比较大的值
                if (shippingMarksModel.page > 0 && shippingMarksModel.limit > 0)
                {
                    // Paging runs only when page and limit are both positive, and count is taken
                    // before slicing, so it holds the total. For page 3 and limit 20, the code
                    // skips 40 rows and takes up to 20. If either value is zero or negative, the
                    // whole list is returned and count is left unset.
                    rep.count = res.Count;
                    res = res.Skip((shippingMarksModel.page - 1) * shippingMarksModel.limit).Take(shippingMarksModel.limit).ToList();
                }
                rep.code = HttpResponseCode.Success;
                rep.data = res;
            }
            catch (Exception e)
            {
                rep.msg = string.Format("查询唛头信息失败：{0}！", e.Message);
                // Query failures are logged under the QueryShippingMarks error type.
                CommonController.WriteErroLog(user, ErrorLogType.QueryShippingMarks, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }

            return Json(rep);
        }


        /// <summary>
        /// 查询唛头AIO
        /// </summary>
        /// <param name="shippingMarksModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryShippingMarksByAIO(ShippingMarksModel shippingMarksModel)
        {
            // Runs the same query as QueryShippingMarks (not the dropdown variant, pick-up records
            // included) but never rejects a token. The query runs whatever token is sent, and only
            // the sales restriction depends on a valid internal session.
            HttpResponseModel rep = new HttpResponseModel();
            rep.code = HttpResponseCode.Fail;

            UserSession user = new UserSession();

            // This check and the staff lookup sit outside the try block, so an exception from
            // either is not turned into a failed JSON response by this action.
            if (CommonFunctionHelper.ValidSession(shippingMarksModel.Token, out user))
            {
                //需要考虑销售可以查看自己的和下属的单据
                StaffModel search = new StaffModel();
                search.Id = user.UserId;
                var staffInfo = UserDALHelper.QueryStaffInfo(search, null);
                bool showMarked = false;
                if (staffInfo != null && staffInfo.Count > 0)
                {
                    for (int i = 0; i < staffInfo[0].Post.Count; i++)
                    {
                        if (staffInfo[0].Post[i].PostName.Contains("销售"))
                        {
                            showMarked = true;
                            break;
                        }
                    }
                }
                if (showMarked)
                {
                    shippingMarksModel.SaleerId = user.UserId;
                }
            }


            try
            {
                // user is used in whatever state the session check left it, whether or not the
                // token validated, and is then stamped with the company name.
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                List<ShippingMarksModel> res = WayBillDALHelper.QueryShippingMarks(shippingMarksModel, user, false, true);
                //用户端的话前端size传一个比较大的值
                if (shippingMarksModel.page > 0 && shippingMarksModel.limit > 0)
                {
                    rep.count = res.Count;
                    res = res.Skip((shippingMarksModel.page - 1) * shippingMarksModel.limit).Take(shippingMarksModel.limit).ToList();
                }
                rep.code = HttpResponseCode.Success;
                rep.data = res;
            }
            catch (Exception e)
            {
                rep.msg = string.Format("查询唛头信息失败：{0}！", e.Message);
                // Uses the same error type as the shared query, so failures from both entries land
                // together in the log.
                CommonController.WriteErroLog(user, ErrorLogType.QueryShippingMarks, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }

            return Json(rep);
        }


        /// <summary>
        /// 禁用反禁用唛头
        /// </summary>
        /// <param name="forbiddenModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ForbiddenShippingMarks(ForbiddenModel forbiddenModel)
        {
            // Forbids or re-allows shipping marks through the DAL. Either session kind may call
            // it, but an external caller is passed on under a fixed user id.
            HttpResponseModel rep = new HttpResponseModel();
            rep.code = HttpResponseCode.Fail;

            UserSession user = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(forbiddenModel.Token, out user)
                    && !CommonFunctionHelper.ExternalValidSession(forbiddenModel.Token, out user)
                    )
                {
                    rep.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(rep);
                }
                // The internal check is run a second time to tell the session kinds apart. A token
                // that passes only externally is replaced by a fresh session with UserId 1, and
                // that session is what the DAL receives.
                if (!CommonFunctionHelper.ValidSession(forbiddenModel.Token, out user))
                {
                    user = new UserSession();
                    user.UserId = 1;
                }
                bool res = WayBillDALHelper.ForbiddenShippingMarks(user, forbiddenModel);
                if (res)
                {
                    rep.code = HttpResponseCode.Success;
                    rep.msg = "操作成功！";
                }
                else
                {
                    // Unlike the other actions, a false DAL result gets its own failure message
                    // here.
                    rep.msg = "禁用/反禁用失败，请联系管理员！";
                }
            }
            catch (Exception e)
            {
                rep.msg = string.Format("禁用反禁用唛头：{0}！", e.Message);
                // Errors are logged under the ModifyShippingMarks type, the same type the modify
                // action uses.
                CommonController.WriteErroLog(user, ErrorLogType.ModifyShippingMarks, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }

            return Json(rep);
        }



        /// <summary>
        /// 新增运单
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddWayBill(WayBillModel wayBillModel)
        {
            // Creates a waybill for internal or external callers. Before
            // WayBillDALHelper.AddWayBill is called, the model is logged without its token,
            // host-specific defaults are applied, and a form-specific check is run.
            HttpResponseModel rep = new HttpResponseModel();
            rep.code = HttpResponseCode.Fail;

            UserSession user = new UserSession();
            try
            {
                //外部用户也生成运单
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out user)
                    && !CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, out user)
                    )
                {
                    rep.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(rep);
                }
                wayBillModel.CreaterId = user.UserId;

                // For request URLs that contain one particular host, LoginCompany is set to a
                // fixed name and missing channel ids may be filled in from the shipping method id.
                if (this.ControllerContext.Request.RequestUri.ToString().ToLower().Contains("tenant-portal.example"))
                {
                    user.LoginCompany = "银合";

                    // Because && binds tighter than ||, a null ShippingChannelId alone is enough
                    // to enter this block. Otherwise the channel id must be below 1 and the method
                    // id positive. Inside, method ids 14, 15 and 16 each set a fixed channel and
                    // supplier pair; for example, 15 gives channel 37 and supplier 26. Any other
                    // method id leaves both values as posted.
                    if (wayBillModel.ShippingChannelId == null || wayBillModel.ShippingChannelId < 1
                        && wayBillModel.ShippingMethodId != null && wayBillModel.ShippingMethodId > 0)
                    {
                        if (wayBillModel.ShippingMethodId == 14)
                        {
                            wayBillModel.ShippingChannelId = 38;
                            wayBillModel.ChannelSupplierId = 27;
                        }
                        if (wayBillModel.ShippingMethodId == 15)
                        {
                            wayBillModel.ShippingChannelId = 37;
                            wayBillModel.ChannelSupplierId = 26;
                        }
                        if (wayBillModel.ShippingMethodId == 16)
                        {
                            wayBillModel.ShippingChannelId = 33;
                            wayBillModel.ChannelSupplierId = 16;
                        }
                    }
                }

                // ToLogString keeps the token out of the logged JSON while the model keeps it
                // afterwards.
                logger.Info("AddWayBillAPi新增运单参数1" + ToLogString(wayBillModel));

                // The current login company is initialised from the request URI before the company
                // name is read again below.
                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                // The H5_SQDB form requires at least one entry in ExpressCollection; a null or
                // empty collection returns a failure before anything is saved.
                if (!string.IsNullOrWhiteSpace(wayBillModel.FormNO) && wayBillModel.FormNO == "H5_SQDB")
                {
                    if (!(wayBillModel.ExpressCollection != null && wayBillModel.ExpressCollection.Count > 0))
                    {
                        rep.msg = string.Format("至少选择一个快递包裹才可申请打包");
                        return Json(rep);
                    }
                }
                // This URL-derived name is the company the DAL receives for the new waybill.
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                logger.Info("AddWayBillAPi新增运单参数1" + ToLogString(wayBillModel));

                bool res = WayBillDALHelper.AddWayBill(user, wayBillModel);
                if (res)
                {
                    rep.code = HttpResponseCode.Success;
                    rep.msg = "新增运单成功！";
                }
            }
            catch (Exception e)
            {
                rep.msg = string.Format("新增运单失败：{0}！", e.Message);
                // Creation failures are logged under the AddWayBill error type with the resolved
                // session.
                CommonController.WriteErroLog(user, ErrorLogType.AddWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }

            return Json(rep);
        }

        /// <summary>
        /// Serializes a waybill for logging with its Token cleared. The field is blanked on the
        /// passed object itself and restored in the finally block, so the caller's model gets its
        /// token back even if serialization throws.
        /// </summary>
        private static string ToLogString(WayBillModel wayBillModel)
        {
            string token = wayBillModel.Token;
            wayBillModel.Token = null;
            try
            {
                return StringUtils.JsonToString(wayBillModel);
            }
            finally
            {
                wayBillModel.Token = token;
            }
        }


        /// <summary>
        /// 操作员录单
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddWayBillByOperator_CB(WayBillModel wayBillModel)
        {
            // Operator entry for entering a waybill. It accepts internal sessions only, and on
            // success it returns the positive id from the DAL as a string in data.
            HttpResponseModel rep = new HttpResponseModel();
            rep.code = HttpResponseCode.Fail;

            UserSession user = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out user))
                {
                    rep.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(rep);
                }
                if (this.ControllerContext.Request.RequestUri.ToString().ToLower().Contains("tenant-portal.example"))
                {
                    user.LoginCompany = "银合";
                }
                wayBillModel.CreaterId = user.UserId;

                // The login company is initialised and then resolved from the URL after the host
                // check, so the name passed to the DAL is the URL-derived one.
                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                long res = WayBillDALHelper.AddWayBillByOperator(user, wayBillModel);
                // A result of zero or less leaves the response as Fail with no message.
                if (res > 0)
                {
                    rep.code = HttpResponseCode.Success;
                    rep.msg = "操作员录单成功！";
                    rep.data = res.ToString();
                }
            }
            catch (Exception e)
            {
                rep.msg = string.Format("操作员录单失败：{0}！", e.Message);
                // Errors share the AddWayBill error type with the ordinary creation action.
                CommonController.WriteErroLog(user, ErrorLogType.AddWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }

            return Json(rep);
        }

        /// <summary>
        /// 导入运单
        /// </summary>
        /// <param name="importWayBill"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ImportWayBill(ImportWayBillModel importWayBill)
        {
            // Chooses an importer by the company name resolved from the URL. Each listed name maps
            // to a dedicated ImportWayBill_ variant, and some names share one. Any name not listed
            // uses the generic ImportWayBill.
            HttpResponseModel rep = new HttpResponseModel();
            rep.code = HttpResponseCode.Fail;

            UserSession user = new UserSession();
            try
            {
                //外部用户也生成运单
                if (!CommonFunctionHelper.ValidSession(importWayBill.Token, out user)
                    && !CommonFunctionHelper.ExternalValidSession(importWayBill.Token, out user)
                    )
                {
                    rep.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(rep);
                }
                importWayBill.CreaterId = user.UserId;
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool res = false;
                // Names are compared with exact string equality, so a name that differs in any
                // character falls through to the generic importer.
                if (user.LoginCompany == "华顺国际" || user.LoginCompany == "骐盛")
                {
                    res = WayBillDALHelper.ImportWayBill_HSGJ(user, importWayBill);
                }
                else if (user.LoginCompany == "大马物流" || user.LoginCompany == "123集运")
                {
                    res = WayBillDALHelper.ImportWayBill_DMWL(user, importWayBill);
                }
                else if (user.LoginCompany == "诚邦")
                {
                    res = WayBillDALHelper.ImportWayBill_CBWL(user, importWayBill);
                }
                else if (user.LoginCompany == "威达" || user.LoginCompany == "Exteam")
                {
                    res = WayBillDALHelper.ImportWayBill_WD(user, importWayBill);
                }
                else if (user.LoginCompany == "志通" || user.LoginCompany == "松树" || user.LoginCompany == "WQ"
                    || user.LoginCompany == "泛亚")
                {
                    res = WayBillDALHelper.ImportWayBill_ZT(user, importWayBill);
                }
                else if (user.LoginCompany == "六象")
                {
                    res = WayBillDALHelper.ImportWayBill_LiuXiang(user, importWayBill);
                }
                else if (user.LoginCompany == "大管家")
                {
                    res = WayBillDALHelper.ImportWayBill_DGJ(user, importWayBill);
                }
                else if (user.LoginCompany == "ETA")
                {
                    res = WayBillDALHelper.ImportWayBill_ETA(user, importWayBill);
                }
                else if (user.LoginCompany == "顺意达")
                {
                    res = WayBillDALHelper.ImportWayBill_SYD(user, importWayBill);
                }
                else if (user.LoginCompany == "鑫宏" || user.LoginCompany == "鑫成")
                {
                    res = WayBillDALHelper.ImportWayBill_XH(user, importWayBill);
                }
                else if (user.LoginCompany == "亚泽")
                {
                    // For this company only, IsCustServers selects ImportWayBill_YZCust instead of
                    // ImportWayBill_YZ.
                    if (importWayBill.IsCustServers)
                        res = WayBillDALHelper.ImportWayBill_YZCust(user, importWayBill);
                    else
                        res = WayBillDALHelper.ImportWayBill_YZ(user, importWayBill);
                }
                else if (user.LoginCompany == "利明" || user.LoginCompany == "东马")
                {
                    res = WayBillDALHelper.ImportWayBill_LM(user, importWayBill);
                }
                else if (user.LoginCompany == "中运")
                {
                    res = WayBillDALHelper.ImportWayBill_ZY(user, importWayBill);
                }
                else if (user.LoginCompany == "菲速")
                {
                    res = WayBillDALHelper.ImportWayBill_FeiSu(user, importWayBill);
                }
                else
                {
                    // Fallback for any company name not matched above, including an empty or null
                    // name.
                    res = WayBillDALHelper.ImportWayBill(user, importWayBill);
                }
                if (res)
                {
                    rep.code = HttpResponseCode.Success;
                    rep.msg = "导入运单成功！";
                }
            }
            catch (Exception e)
            {
                // Import failures are reported only in the message; no error log entry is written.
                rep.msg = string.Format("导入运单失败：{0}！", e.Message);
            }

            return Json(rep);
        }


        /// <summary>
        /// 导入运单
        /// </summary>
        /// <param name="importWayBill"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ImportWayBill_D(ImportWayBillModel importWayBill)
        {
            // Runs the same session and stamping steps as ImportWayBill, but always calls
            // ImportWayBill_FeiSu whatever company the URL resolves to. The resolved name is still
            // passed in through user.
            HttpResponseModel rep = new HttpResponseModel();
            rep.code = HttpResponseCode.Fail;

            UserSession user = new UserSession();
            try
            {
                //外部用户也生成运单
                if (!CommonFunctionHelper.ValidSession(importWayBill.Token, out user)
                    && !CommonFunctionHelper.ExternalValidSession(importWayBill.Token, out user)
                    )
                {
                    rep.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(rep);
                }
                importWayBill.CreaterId = user.UserId;
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool res = false;
                res = WayBillDALHelper.ImportWayBill_FeiSu(user, importWayBill);
                if (res)
                {
                    rep.code = HttpResponseCode.Success;
                    rep.msg = "导入运单成功！";
                }
            }
            catch (Exception e)
            {
                // As in ImportWayBill, an exception becomes a failure message only, with no error
                // log entry.
                rep.msg = string.Format("导入运单失败：{0}！", e.Message);
            }

            return Json(rep);
        }
    }
}
