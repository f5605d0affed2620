/*
 * Exposes HTTP POST endpoints that add, delete, import and query waybill and container tracking
 * records, and that forward requests to JTAPIDALHelper, AppletMessageDALHelper and
 * ExternalDALHelper. Most actions follow one shape. Each starts a HttpResponseModel at Fail and
 * checks the request token through CommonFunctionHelper: internal ValidSession, external
 * ExternalValidSession, or internal first and then external. It then stamps session data onto the
 * model, calls a static DAL helper, and switches to Success only when the helper reports success
 * or returns data. Query actions may pick a DAL method by the company name that CommonCache
 * derives from the lower-cased request URI, then sort with SortlstReturn and slice pages in
 * memory. Most actions catch exceptions, turn them into a Fail response carrying ex.Message, and
 * usually log them through CommonController.WriteErroLog.
 */
using log4net;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using static MIROVIA.Services.LY.Model.ScreenAppModel;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// Web API controller where each public action binds one model from the POST body and every
    /// return statement yields Json(httpResponse), so outcomes are reported through the code, msg,
    /// data and count fields rather than through the HTTP status.
    /// </summary>
    public class TrackController : ApiController
    {
        /// <summary>
        /// A single static log4net logger fetched by the name "logger" and shared by all requests;
        /// it is used only for Info traces of query results, while failures are recorded through
        /// CommonController.WriteErroLog instead.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger("logger");

        /// <summary>
        /// 接口事例
        /// </summary>
        /// <param name="insideNOCollectionModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult test(CustomerModel insideNOCollectionModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            // The posted model and the new session are not consulted: data is filled from
            // QuerCBWayBillTrack for one fixed number, and code stays Fail because nothing here
            // switches it to Success.
            httpResponse.data = TrackDALHelper.QuerCBWayBillTrack("MYCB12178");
            return Json(httpResponse);

        }


        /// <summary>
        /// 批量添加轨迹信息
        /// </summary>
        /// <param name="supportTrackModel">轨迹信息</param>
        [HttpPost]
        public IHttpActionResult BatchAddWayBillTrack(SupportTrackModel supportTrackModel)
        {
            // Starting at Fail means every path that misses the success branch (a rejected token,
            // a false result from the DAL, or an exception) reports failure without any extra
            // code.
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            // A blank UserSession is created first so the catch block has a session object to log
            // even when the failure happens before validation fills it.
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                // ValidSession fills userSession from the token; on failure the method returns at
                // once, so CreaterId and LoginCompany are only stamped for a caller whose token
                // passed.
                if (!CommonFunctionHelper.ValidSession(supportTrackModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                // The creator id is taken from the session, overwriting whatever CreaterId the
                // request body carried.
                supportTrackModel.CreaterId = userSession.UserId;
                // The company is looked up from the full request URI lowered to lower case, not
                // from the token, and it reaches BatchAddWayBillTrack only through
                // userSession.LoginCompany.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSucced = TrackDALHelper.BatchAddWayBillTrack(supportTrackModel, userSession);
                // A false return from the DAL leaves code at Fail and msg unset, so the client
                // receives a failure with no message text; only an exception fills msg.
                if (isSucced)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "柜子批量添加轨迹成功！";
                }
            }
            catch (Exception ex)
            {
                // The short exception text is echoed to the client, while the fuller detail from
                // GetExceptionMessage goes to the error log together with the session as it stands
                // at that point.
                httpResponse.msg = string.Format("柜子添加轨迹失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 添加柜子轨迹信息
        /// </summary>
        /// <param name="supportTrackModel">轨迹信息</param>
        [HttpPost]
        public IHttpActionResult AddContainerTrack(SupportTrackModel supportTrackModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                if (!CommonFunctionHelper.ValidSession(supportTrackModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                supportTrackModel.CreaterId = userSession.UserId;
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // Same flow as BatchAddWayBillTrack but for a single container record; the DAL
                // receives the model with CreaterId stamped and the session with LoginCompany set.
                bool isSucced = TrackDALHelper.AddContainerTrack(supportTrackModel, userSession);
                if (isSucced)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "柜子添加轨迹成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("柜子添加轨迹失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 删除柜子轨迹信息
        /// </summary>
        /// <param name="supportTrackModel">轨迹信息</param>
        [HttpPost]
        public IHttpActionResult DelContainerTrack(SupportTrackModel supportTrackModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                if (!CommonFunctionHelper.ValidSession(supportTrackModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                // CreaterId is stamped even for a delete, but unlike the add actions no
                // LoginCompany lookup is made, since DelContainerTrack takes only the model.
                supportTrackModel.CreaterId = userSession.UserId;
                bool isSucced = TrackDALHelper.DelContainerTrack(supportTrackModel);
                if (isSucced)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "柜子删除轨迹成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("柜子删除轨迹失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 添加运单轨迹信息
        /// </summary>
        /// <param name="supportTrackModel">轨迹信息</param>
        [HttpPost]
        public IHttpActionResult AddWayBillTrack(SupportTrackModel supportTrackModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                if (!CommonFunctionHelper.ValidSession(supportTrackModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                supportTrackModel.CreaterId = userSession.UserId;
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // Waybill counterpart of AddContainerTrack: only the messages differ, while the
                // session, creator and company handling is identical.
                bool isSucced = TrackDALHelper.AddWayBillTrack(supportTrackModel, userSession);
                if (isSucced)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "运单添加轨迹成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("运单添加轨迹失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 删除运单轨迹信息
        /// </summary>
        /// <param name="supportTrackModel">轨迹信息</param>
        [HttpPost]
        public IHttpActionResult DelWayBillTrack(SupportTrackModel supportTrackModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                if (!CommonFunctionHelper.ValidSession(supportTrackModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                supportTrackModel.CreaterId = userSession.UserId;
                // As in DelContainerTrack, only the model with CreaterId reaches the DAL and no
                // company lookup is made.
                bool isSucced = TrackDALHelper.DelWayBillTrack(supportTrackModel);
                if (isSucced)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "运单删除轨迹成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("运单删除轨迹失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }


        /// <summary>
        /// 查询柜子轨迹
        /// </summary>
        /// <param name="v_SupportTrackModel"></param>
        [HttpPost]
        public IHttpActionResult QueryContainerTrack(V_SupportTrackModel v_SupportTrackModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                // Accepts an internal token or, failing that, an external one; because of &&,
                // ExternalValidSession runs only when ValidSession fails, and its out value then
                // replaces the session from the first call.
                if (!CommonFunctionHelper.ValidSession(v_SupportTrackModel.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(v_SupportTrackModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                // The DAL returns every match; paging is done afterwards in memory on the full
                // list.
                List<V_SupportTrackModel> lstWayBillTrack = TrackDALHelper.QueryContainerTrack(v_SupportTrackModel);
                // Paging applies only when both page and limit are positive, and page is 1-based.
                // For example, page 3 with limit 20 skips 40 rows and takes up to 20, while count
                // keeps the total before slicing; with page or limit at zero or below, the whole
                // list is returned and count is left unset.
                if (v_SupportTrackModel.page > 0 && v_SupportTrackModel.limit > 0)
                {
                    httpResponse.count = lstWayBillTrack.Count;
                    lstWayBillTrack = lstWayBillTrack.Skip((v_SupportTrackModel.page - 1) * v_SupportTrackModel.limit).Take(v_SupportTrackModel.limit).ToList();
                }
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = lstWayBillTrack;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询柜子轨迹信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 查询运单轨迹
        /// </summary>
        /// <param name="v_SupportTrackModel"></param>
        [HttpPost]
        public IHttpActionResult QueryWayBillTrackApi(V_SupportTrackModel v_SupportTrackModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                // This action uses a different token check from the others: the token is wrapped
                // in a BaseModel and passed to ExternalDALHelper.ProvingToken, whose returned
                // string is treated as an error marker, so any non-blank value rejects the
                // request.
                var model = new BaseModel();
                model.Token = v_SupportTrackModel.Token;
                long? LinUserID = 0;
                string logID = ExternalDALHelper.ProvingToken(model,out LinUserID);
                if (!string.IsNullOrWhiteSpace(logID))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // The company is still resolved from the URI because QueryWayBillTrack reads it
                // from userSession, even though this userSession was not filled by a session
                // check.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string HAWBNo = v_SupportTrackModel.TrackKeywords;
                List<V_SupportTrackModel> lstWayBillTrack =new List<V_SupportTrackModel>();
                    logger.Info("进入轨迹查询");
                    // There is no per-company branch here: the general query is always used, and
                    // its result is logged as JSON before sorting.
                    lstWayBillTrack = TrackDALHelper.QueryWayBillTrack(v_SupportTrackModel, userSession);
                    logger.Info("查询数据后结束" + StringUtils.JsonToString(lstWayBillTrack));
                    if (lstWayBillTrack != null && lstWayBillTrack.Count > 0)
                    {
                        // SortlstReturn is called only on a non-empty list; an empty list goes
                        // straight to paging.
                        lstWayBillTrack = TrackDALHelper.SortlstReturn(lstWayBillTrack);
                    }

                // Uses the same 1-based in-memory slice as QueryContainerTrack, applied after
                // sorting so pages follow the sorted order and count holds the pre-slice total.
                if (v_SupportTrackModel.page > 0 && v_SupportTrackModel.limit > 0)
                {
                    httpResponse.count = lstWayBillTrack.Count;
                    lstWayBillTrack = lstWayBillTrack.Skip((v_SupportTrackModel.page - 1) * v_SupportTrackModel.limit).Take(v_SupportTrackModel.limit).ToList();
                }
                 
                // Projects each record onto V_SupportTrackModelApi, copying only TrackName,
                // TrackEnName, CreateDate, Number and TrackCode, so no other field of
                // V_SupportTrackModel reaches the caller.
                List<V_SupportTrackModelApi> lstWayBillTrackApi = new List<V_SupportTrackModelApi>();
                V_SupportTrackModelApi supportTrackModelApi = null;
                foreach (var item in lstWayBillTrack)
                {
                    supportTrackModelApi = new V_SupportTrackModelApi();
                    supportTrackModelApi.TrackName = item.TrackName;
                    supportTrackModelApi.TrackEnName = item.TrackEnName;
                    supportTrackModelApi.CreateDate = item.CreateDate;
                    supportTrackModelApi.Number = item.Number;
                    supportTrackModelApi.TrackCode = item.TrackCode;
                    lstWayBillTrackApi.Add(supportTrackModelApi);
                }
                httpResponse.code = HttpResponseCode.Success;
                // data is the projected list, so its length equals the page slice when paging
                // applied, or the whole sorted result otherwise.
                httpResponse.data = lstWayBillTrackApi;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询运单轨迹信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 查询运单轨迹
        /// </summary>
        /// <param name="v_SupportTrackModel"></param>
        [HttpPost]
        public IHttpActionResult QueryWayBillTrack(V_SupportTrackModel v_SupportTrackModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                // Only internal tokens are accepted by this action; there is no external fallback.
                if (!CommonFunctionHelper.ValidSession(v_SupportTrackModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                // LoginCompany must be set before the branch below, because the choice of DAL
                // method depends on it.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                    string HAWBNo = v_SupportTrackModel.TrackKeywords;
                    List<V_SupportTrackModel> lstWayBillTrack = new List<V_SupportTrackModel>();
                    // Picks the DAL method by company. Two fixed company names route to
                    // QueryWayBillTrack_QS or QueryWayBillTrack_FN, but only when TrackKeywords is
                    // non-blank; any other company, or a blank keyword, falls through to the
                    // general query.
                    if (!string.IsNullOrWhiteSpace(HAWBNo) && userSession.LoginCompany == "骐盛")
                    {
                        lstWayBillTrack = TrackDALHelper.QueryWayBillTrack_QS(v_SupportTrackModel, userSession);
                    }
                    else if(!string.IsNullOrWhiteSpace(HAWBNo) && userSession.LoginCompany == "飞鸟")
                    {
                        lstWayBillTrack = TrackDALHelper.QueryWayBillTrack_FN(v_SupportTrackModel, userSession);
                    }
                    else
                    {
                         
                        logger.Info("进入轨迹查询");
                        lstWayBillTrack = TrackDALHelper.QueryWayBillTrack(v_SupportTrackModel, userSession);
                        logger.Info("查询数据后结束" + StringUtils.JsonToString(lstWayBillTrack));
                        // Only the general path is logged and passed through SortlstReturn;
                        // results from the _QS and _FN methods keep the order in which they come
                        // back.
                        if (lstWayBillTrack != null && lstWayBillTrack.Count > 0) 
                        {
                            lstWayBillTrack = TrackDALHelper.SortlstReturn(lstWayBillTrack);
                        }
                    }

                    // This paging guard also checks for null and empty, so an empty result skips
                    // slicing and leaves count unset, while a non-empty one is sliced as in
                    // QueryContainerTrack.
                    if (lstWayBillTrack != null && lstWayBillTrack.Count > 0 && v_SupportTrackModel.page > 0 && v_SupportTrackModel.limit > 0)
                    {
                        httpResponse.count = lstWayBillTrack.Count;
                        lstWayBillTrack = lstWayBillTrack.Skip((v_SupportTrackModel.page - 1) * v_SupportTrackModel.limit).Take(v_SupportTrackModel.limit).ToList();
                    }
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = lstWayBillTrack;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询运单轨迹信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 查询运单轨迹
        /// </summary>
        /// <param name="v_SupportTrackModel"></param>
        [HttpPost]
        public IHttpActionResult QueryWayBillTrackbyExternal(V_SupportTrackModel v_SupportTrackModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                // Only an external token is accepted here.
                if (!CommonFunctionHelper.ExternalValidSession(v_SupportTrackModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                // A blank TrackKeywords is rejected before any lookup, so the non-blank tests in
                // the company branch below always hold on this path.
                if (v_SupportTrackModel == null || string.IsNullOrWhiteSpace(v_SupportTrackModel.TrackKeywords))
                {
                    httpResponse.msg = string.Format("运单号不可为空！");
                    return Json(httpResponse);
                }
              
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                    string HAWBNo = v_SupportTrackModel.TrackKeywords;
                    List<V_SupportTrackModel> lstWayBillTrack = new List<V_SupportTrackModel>();
                    // Same company routing as QueryWayBillTrack; because keywords are already
                    // known to be non-blank, the choice depends on LoginCompany alone.
                    if (!string.IsNullOrWhiteSpace(HAWBNo) && userSession.LoginCompany == "骐盛")
                    {
                        lstWayBillTrack = TrackDALHelper.QueryWayBillTrack_QS(v_SupportTrackModel, userSession);
                    }
                    else if (!string.IsNullOrWhiteSpace(HAWBNo) && userSession.LoginCompany == "飞鸟")
                    {
                        lstWayBillTrack = TrackDALHelper.QueryWayBillTrack_FN(v_SupportTrackModel, userSession);
                    }
                    else
                    {
                        // The general result is copied into the list created above, so a null from
                        // the DAL becomes an empty list in the response rather than null data.
                        List<V_SupportTrackModel> lstWayBillTrack2 = TrackDALHelper.QueryWayBillTrack(v_SupportTrackModel, userSession);
                        if (lstWayBillTrack2!=null)
                        {
                            lstWayBillTrack.AddRange(lstWayBillTrack2) ;
                        }
                        if (lstWayBillTrack != null && lstWayBillTrack.Count > 0)
                        {
                            // Only the general path is sorted, and this action does no paging: the
                            // whole list is returned whatever page and limit say.
                            lstWayBillTrack = TrackDALHelper.SortlstReturn(lstWayBillTrack);
                        }
                    }

                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = lstWayBillTrack;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询运单轨迹信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 查询单个运单/柜子轨迹
        /// </summary>
        /// <param name="supportTrackModel"></param>
        [HttpPost]
        public IHttpActionResult QuerySupportTrackInfo(SupportTrackModel supportTrackModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                if (!CommonFunctionHelper.ValidSession(supportTrackModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                // SupportInfoModel rows are returned exactly as the DAL gives them, with no paging
                // or sorting; an empty list still counts as Success.
                List<SupportInfoModel> lstWayBillTrack = TrackDALHelper.QuerySupportTrackInfo(supportTrackModel);

                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = lstWayBillTrack;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询轨迹失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QuerySupportInfo, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 更新运单轨迹
        /// </summary>
        /// <param name="wayBillModel"></param>
        [HttpPost]
        public IHttpActionResult BacthLinclearTrackInfo(WayBillModel wayBillModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion

                List<string> lstWayBillTrack = new List<string>();
                // Only the session is passed on. The posted WayBillModel serves just to carry the
                // token, so the DAL decides which waybills are updated, with the session as its
                // only input.
                bool isSucced = TrackDALHelper.BacthLinclearTrackInfo(userSession);
                if (isSucced)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "更新运单轨迹成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("运单更新轨迹失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 查询柜子轨迹
        /// </summary>
        /// <param name="wAIHAITrack">柜子</param>
        [HttpPost]
        public IHttpActionResult QueryContainerTrackbyExternal(WAIHAITrack wAIHAITrack)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                if (!CommonFunctionHelper.ExternalValidSession(wAIHAITrack.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                // The model is passed unchanged to the DAL, and whatever list it returns is sent
                // back with Success.
                List<WAIHAITrack> lstContailnerTrack = TrackDALHelper.QueryContainerTrackbyExternal(wAIHAITrack);

                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = lstContailnerTrack;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询柜子信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 推送轨迹
        /// </summary>
        /// <param name="waiHaiTracks"></param>
        [HttpPost]
        public IHttpActionResult AddContainerTrackbyExternal(WaiHaiTracks waiHaiTracks)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                if (!CommonFunctionHelper.ExternalValidSession(waiHaiTracks.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion

                // Unlike AddContainerTrack, no CreaterId or LoginCompany is stamped; the session
                // is handed to the DAL exactly as ExternalValidSession produced it, together with
                // the posted tracks.
                bool isSucced = TrackDALHelper.AddContainerTrackbyExternal(userSession, waiHaiTracks);
                if (isSucced)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "更新运单轨迹成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("运单更新轨迹失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 导入轨迹
        /// </summary>
        /// <param name="importWayBill"></param>
        [HttpPost]
        public IHttpActionResult ImportTrack(ImportWayBillModel importWayBill)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                if (!CommonFunctionHelper.ValidSession(importWayBill.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                // CreaterId on the import model is set from the session before the batch insert is
                // run.
                importWayBill.CreaterId = userSession.UserId;
                bool isSucced = TrackDALHelper.BatchAddTrack(userSession, importWayBill);
                if (isSucced)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "导入轨迹成功！";
                }
            }
            catch (Exception ex)
            {
                // This catch returns the error text to the client but writes nothing to the error
                // log.
                httpResponse.msg = string.Format("导入轨迹失败：{0}！", ex.Message);
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 极兔：创建订单
        /// </summary>
        /// <param name="wayBillModel"></param>
        [HttpPost]
        public IHttpActionResult JTCreateOrder(WayBillModel wayBillModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                // Only the waybill Number is passed to CreateOrder, and the success message embeds
                // that same number.
                bool isSucced = JTAPIDALHelper.CreateOrder(userSession, wayBillModel.Number);
                if (isSucced)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = $"运单【{wayBillModel.Number}】推单给极兔成功！";
                }
            }
            catch (Exception ex)
            {
                // As with ImportTrack, failures here are returned but not logged.
                httpResponse.msg = string.Format("推单给极兔失败：{0}！", ex.Message);
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 极兔：获取面单打印链接
        /// </summary>
        /// <param name="wayBillModel"></param>
        [HttpPost]
        public IHttpActionResult JTGetLabel(WayBillModel wayBillModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                // Uses TrackNO rather than Number; whatever string GetLabel returns, including an
                // empty one, is sent back as data with Success, because nothing checks its
                // content.
                string result = JTAPIDALHelper.GetLabel(userSession, wayBillModel.TrackNO);
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = result;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("获取极兔面单失败：{0}！", ex.Message);
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 极兔：获取轨迹信息
        /// </summary>
        /// <param name="wayBillModel"></param>
        [HttpPost]
        public IHttpActionResult JTGetTrackingInfo(WayBillModel wayBillModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                // Same shape as JTGetLabel: the raw string from GetTrackingInfo is passed through
                // without being parsed.
                string result = JTAPIDALHelper.GetTrackingInfo(userSession, wayBillModel.TrackNO);
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = result;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("获取极兔轨迹失败：{0}！", ex.Message);
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 消息提醒功能查询我关注的运单推送信息
        /// </summary>
        /// <param name="appletMessageModel">查询信息</param>
        [HttpPost]
        public IHttpActionResult AddAllPushMessage(AppletMessageModel appletMessageModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {                
                #region 校验common
                // Same internal-then-external token rule as QueryContainerTrack; the session from
                // whichever check passed is kept only for the error log.
                if (!CommonFunctionHelper.ValidSession(appletMessageModel.Token, out userSession) && 
                    !CommonFunctionHelper.ExternalValidSession(appletMessageModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                List<string> lstWayBillTrack = new List<string>();
                // The session acts only as a gate: the DAL receives the posted model alone.
                bool isSucced = AppletMessageDALHelper.AddAllPushMessage(appletMessageModel);
                if (isSucced)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "更新运单轨迹推送消息成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("运单更新轨迹推送消息失败：{0}！", ex.Message);
                // The log entry uses a free-text category instead of an ErrorLogType value and
                // appends the whole request model serialized as JSON after the exception message.
                CommonController.WriteErroLog(userSession, "轨迹推送", "", false, ex.Message + "," + StringUtils.JsonToString(appletMessageModel));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 根据运单号查询收件
        /// </summary>
        /// <param name="recipientInfo">查询信息</param>
        [HttpPost]
        public IHttpActionResult QueryRecipientInfo(RecipientInfo recipientInfo)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                // Internal token first, external as fallback, as in AddAllPushMessage.
                if (!CommonFunctionHelper.ValidSession(recipientInfo.Token, out userSession) &&
                    !CommonFunctionHelper.ExternalValidSession(recipientInfo.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                List<string> lstWayBillTrack = new List<string>();
                var model = TrackDALHelper.QueryRecipientInfo(recipientInfo);
                // When Transformation.IsEmpty judges the result empty, code stays Fail and msg
                // stays unset, so the client gets a failure with no message.
                if (!Transformation.IsEmpty(model))
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.data = model;
                    httpResponse.msg = "查询成功！";
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported to the client only and are not written to the error log.
                httpResponse.msg = string.Format("查询失败，原因：{0}！", ex.Message);
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 查询运单签收Excel图片
        /// </summary>
        /// <param name="model">新需求：传入运单号查询图片list列表</param>
        [HttpPost]
        public IHttpActionResult GetWaybillSignImage(WaybillPhotoModel model)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                if (!CommonFunctionHelper.ValidSession(model.Token, out userSession) &&
                    !CommonFunctionHelper.ExternalValidSession(model.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                // The session is passed along with the model; as in QueryRecipientInfo, only a
                // non-empty result switches the response to Success.
                var result = TrackDALHelper.GetWaybillSignImage(model, userSession);
                if (!Transformation.IsEmpty(result))
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.data = result;
                    httpResponse.msg = "查询成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询失败，原因：{0}！", ex.Message);
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 查询运单轨迹
        /// </summary>
        /// <param name="v_SupportTrackModel"></param>
        [HttpPost]
        public IHttpActionResult QueryWayBillTrackbyBatch(V_SupportTrackModel v_SupportTrackModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                // External token only, followed by the same non-blank TrackKeywords rule as
                // QueryWayBillTrackbyExternal.
                if (!CommonFunctionHelper.ExternalValidSession(v_SupportTrackModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                if (v_SupportTrackModel == null || string.IsNullOrWhiteSpace(v_SupportTrackModel.TrackKeywords))
                {
                    httpResponse.msg = string.Format("运单号不可为空！");
                    return Json(httpResponse);
                }

               

                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string HAWBNo = v_SupportTrackModel.TrackKeywords;
                // IsCustomerSelect is forced to 0 before the query, overriding any value the
                // caller sent.
                v_SupportTrackModel.IsCustomerSelect = 0;
                // returnList is what gets sent back, while returnList3 holds the raw DAL result,
                // so the extra entry below is appended to returnList alone.
                var returnList = new List<V_SupportTrackModel>();
                var returnList3 = new List<V_SupportTrackModel>();
                // Only the _QS route exists here: the company that QueryWayBillTrack sends to _FN
                // falls through to the general query in this action.
                if (!string.IsNullOrWhiteSpace(HAWBNo) && userSession.LoginCompany == "骐盛")
                { 
                    returnList3 = TrackDALHelper.QueryWayBillTrack_QS(v_SupportTrackModel, userSession);
                }
                else
                { 
                    returnList3 = TrackDALHelper.QueryWayBillTrack(v_SupportTrackModel, userSession);
                }
                // Logs the raw DAL result as JSON at Info level before any change is made.
                logger.Info("QueryWayBillTrackbyBatch测试一下" + StringUtils.JsonToString(returnList3));
                // A null or empty DAL result skips the whole block below, leaving returnList
                // empty, and Success is returned with an empty list.
                if (returnList3 != null && returnList3.Count > 0)
                {
                    returnList.AddRange(returnList3);
                    #region 展示缺少仓应该交接的时候
                    // The extra warehouse-arrival entry is added only when platform contains a
                    // fixed portal URL and LoginCompany equals one fixed company name; both
                    // conditions must hold, and a blank platform skips the check.
                    if (!string.IsNullOrWhiteSpace(v_SupportTrackModel.platform))
                    {
                        if (v_SupportTrackModel.platform.Contains("https://tracking-portal.example"))
                        {
                            if (userSession.LoginCompany == "大管家")
                            {
                                // Anchors on the earliest record whose Code is not "尾程".
                                // CreateDate is a string here, since it is fed to DateTime.Parse
                                // below, so OrderBy compares text; that matches time order only
                                // when every value shares one sortable layout such as yyyy-MM-dd
                                // HH:mm:ss.
                                var sortData = returnList.Where(w => w.Code != "尾程").ToList().OrderBy(e => e.CreateDate).FirstOrDefault();
                                if (sortData != null)
                                {
                                    // The new entry copies Number, QTY and Marks from the anchor
                                    // record, gets the upper-cased English text in both name
                                    // fields, and has an empty Remarks.
                                    V_SupportTrackModel v_SupportTrackModel1 = new V_SupportTrackModel();
                                    v_SupportTrackModel1.TrackEnName = "Arrived at warehouse".ToUpper();
                                    v_SupportTrackModel1.TrackName = "Arrived at warehouse".ToUpper();
                                    v_SupportTrackModel1.Remarks = "";
                                    v_SupportTrackModel1.Number = sortData.Number;
                                    v_SupportTrackModel1.QTY = sortData.QTY;
                                    v_SupportTrackModel1.Marks = sortData.Marks;
                                    // Because of the break, the loop body runs at most once, so
                                    // exactly one entry is added whenever returnList3 is
                                    // non-empty.
                                    foreach (var item1 in returnList3)
                                    {
                                        // The new time falls one day before the anchor's
                                        // CreateDate; a value that DateTime.Parse cannot read
                                        // throws, and the whole request then ends in the catch
                                        // block with Fail.
                                        DateTime Time = DateTime.Parse(sortData.CreateDate).AddDays(-1);
                                        // A new Random is created inside the loop, which is
                                        // harmless here because the body runs only once per
                                        // request.
                                        Random randomMinute = new Random();
                                        // The hour is 9 plus Next(0, 9), so it ranges from 9 to
                                        // 17, while minutes and seconds each range from 0 to 59,
                                        // giving 09:00:00 to 17:59:59. For example, draws of 30,
                                        // 15 and 4 give 13:30:15 on the previous day.
                                        TimeSpan startTime = TimeSpan.FromHours(9);
                                        TimeSpan endTime = TimeSpan.FromHours(18);
                                        // 生成0到59之间的随机数，表示分钟和秒
                                        int minutes = randomMinute.Next(0, 60);
                                        int seconds = randomMinute.Next(0, 60);

                                        // 只取日期部分
                                        DateTime baseDate = DateTime.Parse(Time.ToString("yyyy-MM-dd"));

                                        // 在9点到18点之间，生成一个随机时间
                                        TimeSpan randomTime = new TimeSpan(
                                            startTime.Hours + randomMinute.Next(0, (int)(endTime - startTime).TotalHours),
                                            minutes, // 使用随机生成的分钟
                                            seconds // 使用随机生成的秒数
                                        );

                                        //将时间处理加和
                                        baseDate = baseDate.Add(randomTime);
                                        // The time is stored in the yyyy-MM-dd HH:mm:ss text
                                        // layout, so the later sort treats it like the DAL rows.
                                        v_SupportTrackModel1.CreateDate = baseDate.ToString("yyyy-MM-dd HH:mm:ss");
                                        returnList.Add(v_SupportTrackModel1);
                                        break;
                                    }
                                }
                            }
                        }  
                    }
                    #endregion
                }
                if (returnList != null && returnList.Count > 0)
                {
                    // Sorting after the append places the added entry among the real records
                    // according to whatever order SortlstReturn applies.
                    returnList = TrackDALHelper.SortlstReturn(returnList);
                }
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = returnList;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询运单轨迹信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }


        /// <summary>
        /// 查询运单最新轨迹
        /// </summary>
        /// <param name="v_SupportTrackModel"></param>
        [HttpPost]
        public IHttpActionResult QueryTrackByLatest(V_SupportTrackModel v_SupportTrackModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                #region 校验common
                // External token only; a blank TrackKeywords is rejected in the same way as in
                // QueryWayBillTrackbyBatch.
                if (!CommonFunctionHelper.ExternalValidSession(v_SupportTrackModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                #endregion
                if (v_SupportTrackModel == null || string.IsNullOrWhiteSpace(v_SupportTrackModel.TrackKeywords))
                {
                    httpResponse.msg = string.Format("运单号不可为空！");
                    return Json(httpResponse);
                }

                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // TrackKeywords holds one number per line. It is split on '\n' with empty lines
                // dropped, then rewritten in place as a comma list of single-quoted values with
                // any embedded quote doubled, which is the escaping used for SQL string literals.
                // For example, "A1\nB'2\n\n" becomes 'A1','B''2'. Only '\n' separates entries, so
                // a '\r' or surrounding spaces stay inside a value.
                string[] strArray = v_SupportTrackModel.TrackKeywords.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                v_SupportTrackModel.TrackKeywords = string.Join(",", strArray.Select(k => "'" + k.Replace("'", "''") + "'"));
 
                List<V_SupportTrackModel> returnList = new List<V_SupportTrackModel>();

                // The rewritten quoted list, not the raw lines, is what QueryTrackByLatest sees in
                // TrackKeywords, because the same model object is passed on.
                var returnList3 = TrackDALHelper.QueryTrackByLatest(v_SupportTrackModel, userSession);

                // A null result becomes an empty list, and no sorting or paging is applied, so
                // records come back in the order the DAL returns them.
                if (returnList3 != null)
                {
                    returnList.AddRange(returnList3);
                   
                }
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = returnList;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询运单轨迹信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }
    }
}
