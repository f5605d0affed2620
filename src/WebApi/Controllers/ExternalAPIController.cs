/*
 * Exposes HTTP POST endpoints for outside callers: a key check, feature switches, waybill entry,
 * waybill and local-delivery track queries, sign-for lookups, express track queries and batch
 * payment confirmation. Most actions follow one pattern: start a HttpResponseModel at Fail, check
 * the request token with ExternalDALHelper.ProvingToken (an empty string means accepted, anything
 * else is returned as msg), build a per-request UserSession from the token's customer and the
 * company resolved from the request URL, then hand off to a DAL helper. Most actions also catch
 * exceptions and turn them into a Fail response with a message, so the caller gets a JSON body
 * rather than an HTTP error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web.Http;

using log4net;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 外部调用的全部接口
    /// </summary>
    public class ExternalAPIController : ApiController
    {
        /// <summary>
        /// Static, so one logger is shared by all controller instances; it writes the track query
        /// timing line and the payment request audit line.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger("logger");

        #region 对外部公开的API
        /// <summary>
        ///测试秘钥是否有效
        /// </summary>
        /// <param name="insideNOCollectionModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult test(CustomerModel insideNOCollectionModel)
        {
            // Starting at Fail means only an explicit success path changes the code.
            var responseModel = new HttpResponseModel { code = HttpResponseCode.Fail };
            var userSession = new UserSession();
            // The token passes if either the internal or the external session check accepts it;
            // both fill userSession by ref, and the external check runs only when the internal one
            // fails.
            if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref userSession)
                && !CommonFunctionHelper.ExternalValidSession(insideNOCollectionModel.Token, ref userSession))
            {
                responseModel.msg = string.Format("身份识别错误，请重新登录！");
                return Json(responseModel);
            }
            // On success the body is an empty JSON string rather than a HttpResponseModel.
            return Json("");
        }
        #endregion

        /// <summary>
        /// 获取所有功能开关
        /// </summary>
        /// <param name="_CustomerModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult OpenSwitch(CustomerModel _CustomerModel)
        {
            var responseModel = new HttpResponseModel { code = HttpResponseCode.Fail };
            var userSession = new UserSession();
            try
            {
                // The whole response, code and message included, comes from
                // ExternalDALHelper.OpenSwitch, which receives the raw request model and replaces
                // the default.
                responseModel = ExternalDALHelper.OpenSwitch(_CustomerModel);
            }
            catch (Exception)
            {
                // The exception detail is not sent back; the code stays Fail because the
                // assignment above did not complete.
                responseModel.msg = "服务器错误，请联系管理员";
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 外部录单接口
        /// </summary>
        /// <param name="v_WayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ReceiveAddWayBill(V_WayBillModel v_WayBillModel)
        {
            var responseModel = new HttpResponseModel { code = HttpResponseCode.Fail };
            try
            {
                // Web API binds a missing or unreadable body as null, which is caught here before
                // the token is read.
                if (v_WayBillModel == null)
                {
                    responseModel.msg = "未接收到参数！";
                    return Json(responseModel);
                }
                long? customerId;
                var baseModel = new BaseModel()
                {
                    Token = v_WayBillModel.Token
                };
                // ProvingToken returns an empty string for a valid token and sets customerId to
                // the owning customer; any other string is the rejection reason and goes back as
                // msg.
                var ProvingTokenMsg= ExternalDALHelper.ProvingToken(baseModel,out customerId);
                if (ProvingTokenMsg == "")
                {
                    //定义一个临时的session
                     var userSession = new UserSession();
                    // Convert.ToInt32 turns a null customerId into 0, and throws OverflowException
                    // for ids beyond int range, which the catch below reports.
                    userSession.UserId = Convert.ToInt32(customerId);
                    //获取公司名称
                    userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                    // The helper returns the new waybill id; a value of 0 or less leaves the
                    // response at Fail with no message.
                    long waybillId = ExternalDALHelper.AddWayBillByExternal(userSession, v_WayBillModel);
                    if (waybillId > 0)
                    {  
                        responseModel.code = HttpResponseCode.Success;
                        responseModel.msg = "录单成功！";
                        responseModel.data = waybillId.ToString();
                    }        
                }
                else
                {
                    responseModel.msg = ProvingTokenMsg;
                }
            }
            catch (Exception ex)
            {
                // The exception message is embedded, so errors raised while saving reach the
                // caller.
                responseModel.msg = string.Format("录单失败：{0}！", ex.Message);
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 外部查询运单轨迹接口
        /// </summary>
        /// <param name="v_SupportTrackModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillTrackbyExternal(V_SupportTrackModel v_SupportTrackModel)
        {
            // The same guid is passed to the DAL query and written in the timing log, so both can
            // be matched to one request.
            string guid = Guid.NewGuid().ToString();//当前请求的唯一标识
            var sw = Stopwatch.StartNew();
            var responseModel = new HttpResponseModel { code = HttpResponseCode.Fail };
            var userSession = new UserSession();
            try
            {
                //验证token是否有效
                var ProvingTokenMsg = ExternalDALHelper.ProvingToken(v_SupportTrackModel);
                if (ProvingTokenMsg == "")
                {
                    // A blank keyword returns Fail before any lookup is made.
                    if (v_SupportTrackModel == null || string.IsNullOrWhiteSpace(v_SupportTrackModel.TrackKeywords))
                    {
                        responseModel.msg = string.Format("运单号不可为空！");
                        return Json(responseModel);
                    }
                    // The company comes from the lower-cased request URL, so this endpoint behaves
                    // differently depending on the address it was called through.
                    userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                    #region 外部查询加入子单号逻辑，将子单号查询转换为母单号

                    string ContainerNumber = "";
                    var findStr = v_SupportTrackModel.TrackKeywords;
                    
                    // Only for one company is the keyword treated as a possible child number and
                    // mapped to its parent number through QueryContainerWLS; for others
                    // ContainerNumber stays empty.
                    if (!string.IsNullOrWhiteSpace(findStr) && userSession.LoginCompany == "骐盛")
                    {
                        //从单表转母单号
                        ContainerNumber = TrackDALHelper.QueryContainerWLS(findStr);
                    }

                    if (!string.IsNullOrWhiteSpace(ContainerNumber))
                    {
                        // When a parent number is found, the track JSON is parsed into a JObject
                        // and returned as it is, without the HttpResponseModel wrapper, so this
                        // path gives a different response shape.
                        string jsonResult = TrackDALHelper.QueryYHWayBillTrack(ContainerNumber);
                        var jsonObject = JsonConvert.DeserializeObject<JObject>(jsonResult);
                        return Json(jsonObject);
                    }
                    #endregion
                    // Normal path: tracks are queried by the request model and session, with no
                    // waybill id list, tagged with the request guid.
                    var lstReturn = TrackDALHelper.QueryWayBillTrack(v_SupportTrackModel,userSession,null,guid);

                    responseModel.code = HttpResponseCode.Success;
                    // The list goes through SortlstReturn before it becomes the response data.
                    responseModel.data = TrackDALHelper.SortlstReturn(lstReturn);
                }
                else
                {
                    responseModel.msg = ProvingTokenMsg;
                }
            }
            catch (Exception)
            {
                // The exception detail is not included in the reply.
                responseModel.msg = string.Format("查询轨迹异常");
            }
            finally
            {
                // 停止计时并打印结果
                sw.Stop();
                // The finally block runs on every exit, early returns included, so each request
                // logs its duration.
                long elapsedMs = sw.ElapsedMilliseconds;
                logger.Info($"TraceId:{guid}; api/ExternalAPI/QueryWayBillTrackbyExternal接口耗时: {elapsedMs}ms");
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 外部签收信息服务接口
        /// </summary>
        /// <param name="_WayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult SelectSignForMsgExternal(V_WayBillModel_SignFor _WayBillModel)
        {
            var responseModel = new HttpResponseModel { code = 1 };
            // No try/catch surrounds this action, so an exception from the token check or the
            // helper goes to Web API's own error handling.
            var tokenResult = ExternalDALHelper.ProvingToken(_WayBillModel);
            var userSession = new UserSession();
            if (tokenResult == "")
            {
                if (_WayBillModel == null || string.IsNullOrWhiteSpace(_WayBillModel.Number))
                {
                    responseModel.msg = string.Format("运单号不可为空！");
                    return Json(responseModel);
                }
                // userSession has no user id or company set here; the response from
                // SelectSignForMsg replaces the default entirely.
                responseModel = SigForDALHelpr.SelectSignForMsg(_WayBillModel, userSession);
            }
            else
            {
                responseModel.msg = tokenResult;
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 外部预报地陪单接口
        /// </summary>
        /// <param name="diPaiOrderModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ReceiveAddDiPaiOrder(DiPaiOrderModel diPaiOrderModel)
        {
            var responseModel = new HttpResponseModel { code = HttpResponseCode.Fail };
            try
            {
                var customerModel = new CustomerModel();
                if (diPaiOrderModel == null)
                {
                    responseModel.msg = "未接收到参数！";
                    return Json(responseModel);
                }

                var baseModel = new BaseModel()
                {
                    Token = diPaiOrderModel.Token
                };
                // This overload gives back the whole customer record, not only its id.
                var ProvingTokenMsg = ExternalDALHelper.ProvingToken(baseModel, out customerModel);
                if (ProvingTokenMsg == "")
                {
                    var userSession = new UserSession();
                    userSession.UserId = Convert.ToInt32(customerModel.Id);
                    // OrderType is overwritten with the customer's Name, so any OrderType the
                    // caller sent is discarded.
                    diPaiOrderModel.OrderType = customerModel.Name;
                    long DipaiId = ExternalDALHelper.ReceiveAddDiPaiOrder(userSession, diPaiOrderModel);
                    // Only a positive id counts as success; otherwise the response stays Fail with
                    // no message.
                    if (DipaiId > 0)
                    {
                        responseModel.code = HttpResponseCode.Success;
                        responseModel.msg = "预报成功！";
                        responseModel.data = DipaiId.ToString();
                    }
                }
                else
                {
                    responseModel.msg = ProvingTokenMsg;
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("预报失败：{0}！", ex.Message);
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 外部请求地派运单轨迹接口
        /// </summary>
        /// <param name="_DiPaiOrderTrackModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryDiPaiOrderTrack(V_DiPaiOrderTrackModel _DiPaiOrderTrackModel)
        {
            var responseModel = new HttpResponseModel { code = HttpResponseCode.Fail };
            var lstReturn = new List<V_DiPaiOrderTrackModel>();
            var userSession = new UserSession();
            try
            {
                var customerModel = new CustomerModel();
                if (_DiPaiOrderTrackModel == null)
                {
                    responseModel.msg = "未接收到参数！";
                    return Json(responseModel);
                }

                var baseModel = new BaseModel()
                {
                    Token = _DiPaiOrderTrackModel.Token
                };
                var ProvingTokenMsg = ExternalDALHelper.ProvingToken(baseModel, out customerModel);
                if (ProvingTokenMsg == "")
                {
                    // UserId is used only by the error log in the catch; QueryDiPaiOrderTrack
                    // receives just the request model.
                    userSession.UserId = Convert.ToInt32(customerModel.Id);
                    if(string . IsNullOrWhiteSpace(_DiPaiOrderTrackModel.TrackKeywords))
                    {
                        responseModel.msg = "未接收运单号！";
                        return Json(responseModel);
                    }
                    lstReturn = DiPaiOrderDALHelper.QueryDiPaiOrderTrack(_DiPaiOrderTrackModel);
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "查询成功！";
                    responseModel.data = lstReturn;
                }
                else
                {
                    responseModel.msg = ProvingTokenMsg;
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询失败：{0}！", ex.Message);
                // Failures are also written to the error log with the session, which carries the
                // user id once the token has been accepted.
                CommonController.WriteErroLog(userSession, "外部查询地派运单轨迹", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 外部查询快件运单受理执行轨迹数据服务接口
        /// </summary>
        /// <param name="v_SupportTrackModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryExpressTrack(V_SupportTrackModel v_SupportTrackModel)
        {
            var responseModel = new HttpResponseModel { code = HttpResponseCode.Fail };
            var userSession = new UserSession();
            try
            {
                //验证token是否有效
                var ProvingTokenMsg = ExternalDALHelper.ProvingToken(v_SupportTrackModel);
                if (ProvingTokenMsg == "")
                {
                    if (v_SupportTrackModel == null || string.IsNullOrWhiteSpace(v_SupportTrackModel.TrackKeywords))
                    {
                        responseModel.msg = string.Format("单号不可为空！");
                        return Json(responseModel);
                    }
                    userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                    // Express records are looked up by keyword first; an empty or null result ends
                    // with a not-found message naming the keyword.
                    var lstExpress = ExpressDALHelper.QueryExpressInfo(v_SupportTrackModel.TrackKeywords);
                    if (lstExpress == null || !(lstExpress.Count > 0))
                    {
                        responseModel.msg = $"单号{v_SupportTrackModel.TrackKeywords}未找到！";
                        return Json(responseModel);
                    }
                    // Waybill ids are made distinct and turned into strings, and a null WaybillId
                    // becomes "0"; for example ids 5, 5 and null give ["5", "0"].
                    var lstWayBillIds = lstExpress.Select(s => s.WaybillId.GetValueOrDefault().ToString()).Distinct().ToList();
                    // All tracks for those waybills are fetched in one call rather than one call
                    // per express record.
                    var lstAll = TrackDALHelper.QueryWayBillTrack(null, userSession, lstWayBillIds, null);
                    foreach (var expressTrack in lstExpress)
                    {
                        // Tracks are matched to each record by waybill number, and only id, names
                        // and date are copied into ExpressTrack.
                        var lstTrack = lstAll.Where(w => w.Number == expressTrack.WabyillNumber).ToList();
                        var lstTrackInfo = new List<ExpressTrack>();
                        foreach (var trackInfo in lstTrack)
                        {
                            lstTrackInfo.Add(new ExpressTrack()
                            {
                                TrackId = trackInfo.TrackId,
                                TrackName = trackInfo.TrackName,
                                TrackEnName = trackInfo.TrackEnName,
                                CreateDate = trackInfo.CreateDate
                            });
                        }
                        // TrackInfo is set on the records in lstExpress themselves, which are then
                        // returned as data.
                        expressTrack.TrackInfo = lstTrackInfo;
                    }

                    responseModel.code = HttpResponseCode.Success;
                    responseModel.data = lstExpress;
                }
                else
                {
                    responseModel.msg = ProvingTokenMsg;
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询轨迹异常,{0}", ex.Message);
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 客户批量确认付款
        /// </summary>
        /// <param name="batchWaybillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WayBillPaid(BatchWaybillModel batchWaybillModel)
        {
            var responseModel = new HttpResponseModel { code = HttpResponseCode.Fail };
            var userSession = new UserSession();
            try
            {
                //验证token是否有效
                var ProvingTokenMsg = ExternalDALHelper.ProvingToken(batchWaybillModel, out CustomerModel customerModel);
                if (ProvingTokenMsg == "")
                {
                    userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                    //根据公司名称判断
                    if (userSession.LoginCompany == "蓝翼") 
                    {
                        batchWaybillModel.FormNO = "LNT";
                    }
                    else//暂未客户确认付款的公司
                    {
                        throw new Exception("暂不支持的功能!");
                    }
                    // Logged before the update, so the request is recorded even when the update
                    // fails.
                    logger.Info($"外部请求修改付款状态,公司:{userSession.LoginCompany} ;客户信息:{customerModel?.Id};请求运单:{JsonConvert.SerializeObject(batchWaybillModel.WaybillIds)}");
                    bool result = WayBillDALHelper.WayBillPaid(batchWaybillModel, userSession);
                    if (result)
                    {
                        responseModel.code = HttpResponseCode.Success;
                        responseModel.msg = "直接转已付款成功！";
                        // The operate log is written only after a successful update; BillId is 0
                        // and the waybill ids are joined, comma-separated, into Contents.
                        CommonDALHelper.WriteOperateLog(new OperationLogModel()
                        {
                            UserId = customerModel.Id,
                            BillId = 0,
                            TableName = "T_SAL_WAYBILL_FEE",
                            OperateDate = DateTime.Now.ToString(),
                            OperateType = "第三方确认付款",
                            Contents = string.Join(",", batchWaybillModel.WaybillIds),
                            JsonData = JsonConvert.SerializeObject(batchWaybillModel)
                        });
                    }
                }
                else
                {
                    responseModel.msg = ProvingTokenMsg;
                }                
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("直接转已付款失败：{0}！", ex.Message);
                // Errors are logged under the ModifyWayBill type with the session that holds the
                // resolved company.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
    }
}
