/*
 * Exposes HTTP POST actions that query, create and update waybills, upload waybill pictures and
 * produce printable waybill sheets, handing storage work to WayBillDALHelper and related DAL
 * helpers. Most actions follow the same path: preset the response to Fail, turn the request token
 * into a UserSession, read the login company from the request URI, call a DAL helper, then switch
 * the response to Success and attach its data. Exceptions are caught and their message is put in
 * the response, so failures come back as a JSON HttpResponseModel and not as an HTTP error.
 * Several actions adjust the incoming model for particular login companies before saving, such as
 * filling a channel or a delivery default or converting volume entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Http;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model.Collection;
using MIROVIA.Services.LY.Model.FormModel;
using System.Web.Http.Description;
using MIROVIA.Services.LY.Model.Tranfic;
using MIROVIA.Services.LY.Model.ViewModel;
using MIROVIA.Services.LY.Model.Tranfic.Roycom;
using MIROVIA.Services.LY.Model.CCB;
using MIROVIA.Services.LY.Model.ExpressAgent;
using MIROVIA.Services.LY.DAL.Fee;
using MIROVIA.Services.LY.Model.WayBill;
using System.Data;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class WayBillController : ApiController
    {
        /// <summary>
        /// Returns the detail of one waybill by id. The token is tried as an internal session first
        /// and then as an external one, and the request is refused only when both checks fail.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryWayBillDetail(V_WayBillModel v_WayBillModel)
        {
            // The code starts as Fail, so an early return or an exception leaves it Fail and only
            // the explicit success path changes it.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            // Created before the try block so the catch can pass it to the error log even when the
            // token was never validated.
            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref userSession) == false)
                {
                    // Fallback check, reached only when the internal session lookup fails.
                    if (CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref userSession) == false)
                    {
                        response.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(response);
                    }
                }

                // The company name is read from the lowercased request URI and set on the session
                // before the DAL query, which receives the whole session.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // The numeric Id is passed to the DAL as a string.
                V_WayBillDetailModel retObj = WayBillDALHelper.QueryWayBillDetail(v_WayBillModel.Id.ToString(), userSession);

                response.code = HttpResponseCode.Success;
                response.data = retObj;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                // Records the failure with the session as filled so far, so a failure during
                // validation is logged against an empty session.
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// Saves a waybill entered by an operator and returns its new id as a string. It accepts
        /// either session type and fills some missing fields for particular login companies before
        /// saving.
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddWayBillByOperator(WayBillModel wayBillModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            // Stays true if either the internal or the external session check succeeds.
            bool isvalid = true;
            try
            {
                if (CommonFunctionHelper.ValidSession(wayBillModel.Token, ref userSession) == false)
                {
                    if (CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, ref userSession) == false)
                    {
                        isvalid = false;
                    }
                }
                if (isvalid == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                if (ControllerContext.Request.RequestUri.ToString().ToLower().Contains("partner-b.example"))
                {
                    userSession.LoginCompany = "乙公司";
                }
                // The creator is taken from the session, replacing any CreaterId sent by the
                // client.
                wayBillModel.CreaterId = userSession.UserId;

                // initCurrentLoginCompany runs on the request URI, then GetCompanyName reads the
                // company from the lowercased URI; that value replaces the one assigned just
                // above.
                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                #region 自动匹配邮政小包运输方式
                // Applies only to one login company, when no channel was given (null or at most 0)
                // and the port id is not 17. Candidates are searched by the port as country, the
                // customer, the shipping method, all of the session's companies and goods nature
                // 4.
                if (userSession.LoginCompany == "骐盛" && (wayBillModel.ShippingChannelId ?? 0) <= 0 && wayBillModel.PortId != 17)
                {
                    V_AllShippingChannelModel v_AllShippingChannelModel = new V_AllShippingChannelModel()
                    {
                        CountryId = wayBillModel.PortId,
                        CustomerId = wayBillModel.CustomerId,
                        ShippingMethodId = wayBillModel.ShippingMethodId,
                        CompanyIds = userSession.AllCompany,
                        GoodsNatureId = 4
                    };
                    List<V_AllShippingChannelModel> v_ShippingChannelList = CommonDALHelper.QueryAllShippingChannel(v_AllShippingChannelModel);
                    // The channel is filled only when exactly one candidate matches. With zero or
                    // several matches it stays unset and the save goes ahead without it.
                    if (v_ShippingChannelList.Count == 1)
                    {
                        wayBillModel.ShippingChannelId = v_ShippingChannelList[0].ShippingChannelId;
                    }
                }
                #endregion

                #region 处理单证不全导致录单失败
                // Applies only to another login company and fills fields that incomplete documents
                // leave empty.
                if (userSession.LoginCompany == "陆特")
                {
                    #region 判断运输方式是海运则把通道设为1（录单界面海运通道为必填）
                    // Looks up the support-info row whose FID equals the shipping method id, built
                    // into the SQL text. When no row comes back the channel is left as sent.
                    DataTable dt = SqlHelper.Query("select * from T_BD_SUPPORTINFO where FID=" + wayBillModel.ShippingMethodId).Tables[0];
                    if (dt.Rows.Count > 0)
                    {
                        // Only the first returned row is examined.
                        String Fmodel = dt.Rows[0]["FName"].ToString();
                        if (Fmodel.Contains("海运"))
                        {
                            wayBillModel.ShippingChannelId = 1;
                        }
                    }
                    #endregion
                    //"派送方式"单证不全时默认设为ZD-自提
                    if (wayBillModel.EndDeliveryId is null || wayBillModel.EndDeliveryId == 0)
                    {
                        List<SupportInfoModel> suppotrInfoList = CommonDALHelper.QuerySupportInfo(new SupportInfoModel() { Number = "ZD" });
                        // Takes the first support-info entry named 自提 among those with number ZD.
                        // If there is none, EndDeliveryId stays null or 0.
                        var end = suppotrInfoList.FirstOrDefault(s => s.Name == "自提");
                        if (end != null)
                        {
                            wayBillModel.EndDeliveryId = end.Id;
                        }
                    }
                }
                #endregion
                // A positive id means the waybill was saved. Zero or a negative value gives the
                // 录单失败 message with code Fail.
                long waybillid = WayBillDALHelper.AddWayBillByOperator(userSession, wayBillModel);
                if (waybillid > 0)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "操作员录单成功！";
                    response.data = waybillid.ToString();
                }
                else
                {
                    response.msg = "录单失败！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("操作员录单失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }


        /// <summary>
        /// API entry for creating a waybill or an express record from a partner request. Unlike the
        /// operator version, it accepts only an internal session.
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddWayBillByOperator_DMApi(WayBillModel wayBillModel)
        {
            int WayBillVolumeModelLWHPlus = 1;  //长、宽、高各加上该数，使 长*宽*高 >0
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(wayBillModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // The token is cleared while the model is serialized for the log, so it never
                // appears in the log line, and then it is put back.
                string token = wayBillModel.Token;
                wayBillModel.Token = null;
                logger.Info("甲公司接口AddWayBillByOperator_DMApi：" + StringUtils.JsonToString(wayBillModel));
                wayBillModel.Token = token;
                wayBillModel.CreaterId = userSession.UserId;

                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                #region 传来的体积信息换算成立方米，作为快递信息写入Express表
                // Filled only for the two listed companies. For any other company it stays empty,
                // so an express record built later carries no volume entries.
                List<ExpressVModel> volumne = new List<ExpressVModel>();

                if (userSession.LoginCompany == "东马" || userSession.LoginCompany == "菲律宾测试")
                {
                    foreach (WayBillVolumeModel item in wayBillModel.VolumeCollection)
                    {
                        // Each dimension gets the constant 1 added before it is converted.
                        // Example: 99×49×29 becomes 100×50×30, divided by 10 and rounded to whole
                        // numbers gives 10×5×3, the product is 150, dividing by 1,000,000 gives
                        // 0.00015, and QTY 2 gives 0.0003.
                        item.Length += WayBillVolumeModelLWHPlus;
                        item.Width += WayBillVolumeModelLWHPlus;
                        item.Height += WayBillVolumeModelLWHPlus;
                        // Math.Round with no digits argument rounds to a whole number, and
                        // AwayFromZero sends halves up, so 45/10 = 4.5 becomes 5.
                        decimal L = Math.Round(Transformation.ToDecimal(item.Length) / 10, MidpointRounding.AwayFromZero);
                        decimal W = Math.Round(Transformation.ToDecimal(item.Width) / 10, MidpointRounding.AwayFromZero);
                        decimal H = Math.Round(Transformation.ToDecimal(item.Height) / 10, MidpointRounding.AwayFromZero);
                        decimal LWH = Transformation.ToDecimal(L * W * H);
                        decimal vol = (LWH / 1000000);
                        decimal toalvol = Transformation.ToDecimal(vol * item.QTY);
                        // Rounds up to the next thousandth. Continuing the example, 0.0003 × 1000
                        // = 0.3 rounds up to 1, which gives 0.001, so a small non-zero volume
                        // never rounds down to 0.
                        decimal xtalvol = Math.Ceiling(toalvol * 1000) / 1000;   //向上取整，保留三位小数
                        ExpressVModel newsxmodel = new ExpressVModel()
                        {
                            QTY = item.QTY,
                            Length = L,
                            Width = W,
                            Height = H,
                            Weight = item.Weight,
                            Volume = xtalvol,
                            IsFullVolume = item.IsFullVolume

                        };
                        volumne.Add(newsxmodel);
                    }
                }
                #endregion
                // Marks must be present and must match a customer Number. When several customers
                // match, the first one is used.
                if (string.IsNullOrEmpty(wayBillModel.Marks))
                {
                    throw new Exception("唛头Marks必传");
                }
                var customerModel = CustomerDALHelper.QueryCustomer(new CustomerModel() { Number = wayBillModel.Marks }).FirstOrDefault();
                string msg = "";
                long waybillid = 0;
                if (customerModel == null)
                {
                    throw new Exception("唛头Marks不存在");
                }
                if (customerModel != null)
                {
                    // Customers whose number starts with 'Z' are split by their IsDirectShip flag
                    // "是". All other customers go straight to AddWayBillByOperator_DMApi.
                    if (customerModel.Number[0] == 'Z')
                    {
                        if (customerModel.IsDirectShip != null && customerModel.IsDirectShip == "是")
                        {
                            // For direct-ship customers, an express record with the same delivery
                            // express number is batch-deleted before the waybill is added, but
                            // only when exactly one such record exists. With zero or several
                            // matches nothing is deleted.
                            List<ExpressModel> expressModels = ExpressDALHelper.QueryExpress(new ExpressModel() { ExpressNO = wayBillModel.DELIVERYEXPRESSNO });
                            if (expressModels.Count == 1)
                            {
                                Conditions conditions = new Conditions() { ids = expressModels[0].Id.ToStr() };
                                ExpressDALHelper.BachDeleteExpress_New(userSession, conditions);
                            }
                            waybillid = WayBillDALHelper.AddWayBillByOperator_DMApi(userSession, wayBillModel, ref msg);
                        }
                        else
                        {
                            // For customers that are not direct-ship, no waybill is created here.
                            // The parcel is handed to AcceptData as an express entry carrying the
                            // converted volumes.
                            var ExpressAddmodel = new ExpressModel()
                            {
                                ExpressNO = wayBillModel.DELIVERYEXPRESSNO,
                                CustomerNumber = wayBillModel.Marks,
                                VolumeCollection = volumne
                            };
                            try
                            {
                                var res = ExpressDALHelper.AcceptData(ExpressAddmodel, userSession);
                                if (res == true)
                                {
                                    // 1 is only a success flag, not a waybill id. msg stays empty
                                    // on this path, so the response data is an empty string.
                                    waybillid = 1;
                                }
                            }
                            catch (Exception ex)
                            {
                                // The failure is logged here and then rethrown, so the outer catch
                                // still builds the Fail response and writes the error log.
                                logger.Info("甲公司接口AddWayBillByOperator_DMApi-ExpressDALHelper.AcceptData：" + ex.Message);
                                throw;
                            }
                        }
                    }
                    else
                    {
                        waybillid = WayBillDALHelper.AddWayBillByOperator_DMApi(userSession, wayBillModel, ref msg);
                    }
                }
                if (waybillid > 0)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "api录单成功！";

                    // On success the data holds the message text filled by the DAL call, not an
                    // id.
                    response.data = msg;
                }
                else
                {
                    response.msg = "录单失败！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("api录单失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "AddWayBillByOperator_DMApi", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// Updates an existing waybill's volume lines through the API. It validates the number and
        /// every volume line, derives the totals, and then calls ModifyWayBill_Api.
        /// </summary>
        [HttpPost]
        public IHttpActionResult UpdateWayBillBy_Api(WayBillModel wayBillModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // A '+' in the token is replaced by its percent-encoded form before the session
                // lookup. A null token stays null.
                wayBillModel.Token = wayBillModel?.Token?.Replace("+", "%2B");
                if (CommonFunctionHelper.ValidSession(wayBillModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                wayBillModel.CreaterId = userSession.UserId;
                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string name = userSession.LoginCompany;
                string token = wayBillModel.Token;
                wayBillModel.Token = null;
                logger.Info(name + " 接口UpdateWayBillBy_Api：" + StringUtils.JsonToString(wayBillModel));
                wayBillModel.Token = token;
                // Errors collect here. An empty Number does not stop processing by itself but is
                // caught by the first check inside the loop, or by the final check when there are
                // no volume lines.
                StringBuilder strError = new StringBuilder("");
                if (string.IsNullOrEmpty(wayBillModel.Number))
                {
                    strError.Append("运单号Number不能为空");
                }
                var volList = wayBillModel.VolumeCollection;
                if (volList is null || volList.Count == 0)
                {
                    strError.Append("运单体积信息VolumeCollection不能为空");
                }
                else
                {
                    // 1-based position of the line, used in the error messages.
                    int i = 1;
                    foreach (var item in volList)
                    {

                        if (item.Length is null || item.Length <= 0
                            || item.Width is null || item.Width <= 0
                            || item.Height is null || item.Height <= 0)
                        {
                            strError.Append($"[{i}]运单长(Length)宽(Width)高(Height)信息不能为空或小于等于0");
                        }
                        if (item.Weight is null || item.Weight <= 0)
                        {
                            strError.Append($"[{i}]运单重量Weight不能为空或小于等于0");
                        }
                        if (item.QTY is null || item.QTY <= 0)
                        {
                            strError.Append($"[{i}]运单件数QTY不能为空或小于等于0");
                        }
                        #region  检查运单体积,计算校正
                        // Throws as soon as any error has collected, so a bad line stops
                        // processing of the lines after it. Lines already adjusted stay changed in
                        // the model, but nothing is saved.
                        if (!string.IsNullOrWhiteSpace(strError.ToString()))
                        {
                            throw new Exception(strError.ToString());
                        }
                        item.PCS = 1;   //默认托盘数为1
                        // The order matters: the incoming per-piece weight must be copied to
                        // UnitWeight before Weight is overwritten. Example: Weight 5 and QTY 3
                        // give UnitWeight 5 and Weight 15.
                        item.UnitWeight = item.Weight;  //传来的重量为单件重量
                        item.Weight = item.Weight * item.QTY;  //总重量 = 单件重量 * 件数
                        // The product of the three dimensions is divided by 1,000,000 and then
                        // multiplied by the piece count.
                        item.Volume = item.Length * item.Width * item.Height / 1000000 * item.QTY;  //总体积（立方米）
                        i++;
                    }
                }
                #endregion
                // Reached with errors only when VolumeCollection was null or empty, because in
                // that case the loop never ran.
                if (strError.Length > 0)
                {
                    throw new Exception(strError.ToString());
                }
                // Success depends only on the boolean from ModifyWayBill_Api. The success message
                // is the same one the add actions use.
                bool result = WayBillDALHelper.ModifyWayBill_Api(wayBillModel, userSession);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "api录单成功！";
                }
                else
                {
                    response.msg = "录单失败！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("录单失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "UpdateWayBillBy_Api", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// Uploads a waybill picture for a partner. Only Marks is logged, not the model, and a
        /// positive id from the DAL counts as success, with the DAL message returned as data.
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddWayBillPic_DMApi(WayBillModel wayBillModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(wayBillModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                logger.Info("甲公司接口AddWayBillPic_DMApi：" + wayBillModel.Marks);
                wayBillModel.CreaterId = userSession.UserId;

                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                string msg = "";
                long waybillpicid = WayBillDALHelper.AddWayBillPic_DMApi(userSession, wayBillModel, ref msg);
                if (waybillpicid > 0)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "api上传图片成功！";
                    response.data = msg;
                }
                else
                {
                    response.msg = "上传失败！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("api上传图片失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "AddWayBillPic_DMApi", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// Produces a printable output for a waybill and returns the path given by the DAL. An
        /// empty string means failure. Unlike the other actions, it does not set CreaterId.
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddWayBillByOperator_DMApi_Print(WayBillModel waybill)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(waybill.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                logger.Info("甲公司接口AddWayBillByOperator_DMApi_Print：" + waybill.Marks);
                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string path = WayBillDALHelper.AddWayBillByOperator_DMApi_Print(userSession, waybill);
                if (path != "")
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "打印成功！";
                    response.data = path;
                }
                else
                {
                    response.msg = "打印失败！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("打印失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "AddWayBillByOperator_DMApi_Print", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// Exports face sheets for a list of waybill numbers. The token is checked through
        /// ExternalDALHelper.ProvingToken, where a non-empty return means rejection. No UserSession
        /// is built, so failures are written only to the logger and not through WriteErroLog.
        /// </summary>
        [HttpPost]
        public IHttpActionResult DGJPrintHYDBWayBillFaceSheet(DGJPrintFaceSheetWaybillModel printFaceSheetModel)
        {

            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            try
            {
                // An empty number list is rejected before the token is checked.
                if (printFaceSheetModel.WayBillNumbers.Count == 0)
                {
                    response.msg = "运单Number列表为空";
                    return Json(response);
                }

                BaseModel baseModel = new BaseModel();
                baseModel.Token = printFaceSheetModel.Token;
                long? userId = null;
                if (!string.IsNullOrEmpty(ExternalDALHelper.ProvingToken(baseModel, out userId)))
                {
                    response.msg = "身份识别错误，请重新登录";
                    return Json(response);
                }
                string path = WayBillDALHelper.DGJPrintHYDBWayBillFaceSheet(printFaceSheetModel);

                // A null or whitespace path leaves the code at Fail with no message.
                if (!string.IsNullOrWhiteSpace(path))
                {
                    response.code = HttpResponseCode.Success;
                    response.data = path;
                }
            }
            catch (Exception ex)
            {
                logger.Info("同行导出大管家面单接口异常：" + ex.Message);
                response.msg = string.Format("导出面单失败：{0}！", ex.Message);
                response.code = HttpResponseCode.Fail;

            }
            return Json(response);
        }

        /// <summary>
        /// Same flow as AddWayBillPic_DMApi but with no log line, and it calls the
        /// AddWayBillPic_Api DAL method.
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddWayBillPic_Api(WayBillModel wayBillModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(wayBillModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                wayBillModel.CreaterId = userSession.UserId;

                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                string msg = "";
                // A positive id counts as success, and the message filled by the DAL is returned
                // as data.
                long waybillpicid = WayBillDALHelper.AddWayBillPic_Api(userSession, wayBillModel, ref msg);
                if (waybillpicid > 0)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "api上传图片成功！";
                    response.data = msg;
                }
                else
                {
                    response.msg = "上传失败！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("api上传图片失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "AddWayBillPic_Api", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
    }
}
