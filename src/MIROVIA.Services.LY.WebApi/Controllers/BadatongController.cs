/*
 * Exposes three POST endpoints that each check the caller's token with
 * CommonFunctionHelper.ValidSession, hand the work to BadatongDALHelper, and return an
 * HttpResponseModel as JSON. Every action sets code to Fail first and sets it to Success only
 * after the helper call returns, so an early return or a caught exception reports failure. Query
 * results are fetched in full and then paged in memory. The batch push endpoint counts each item's
 * outcome, so one bad waybill does not stop the rest.
 */
namespace MIROVIA.Services.LY.WebApi.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Web;
    using System.Web.Http;
    using log4net;
    using Newtonsoft.Json;
    using MIROVIA.Services.LY.DAL;
    using MIROVIA.Services.LY.Library;
    using MIROVIA.Services.LY.Model;

    /// <summary>
    /// ZQSU运单查询接口
    /// </summary>
    public class BadatongController : ApiController
    {
        /// <summary>
        /// 日志
        /// </summary>
        ILog logger = LogManager.GetLogger("logger");

        #region 绑大通运单查询

        /// <summary>
        /// ZQSU运单打印
        /// </summary>
        /// <param name="BadatongWayBill"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BadatongPrint(BadatongWayBillModel BadatongWayBill)
        {
            HttpResponseModel res = new HttpResponseModel();
            // Code starts as Fail so the return for a rejected token and the catch block both
            // report failure without setting it again.
            res.code = HttpResponseCode.Fail;
            // The placeholder session lets the catch blocks log with an object even when
            // ValidSession throws before it writes the out parameter.
            UserSession session = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(BadatongWayBill.Token, out session) == false)
                {
                    res.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(res);
                }
                // The session goes to the helper with the request model, and the helper's string
                // is returned as data without changes.
                string httpresult = BadatongDALHelper.BatchGetOrderLabel(BadatongWayBill, session);

                res.code = HttpResponseCode.Success;
                res.data = httpresult;
            }
            catch (Exception ex)
            {
                res.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                // The client sees only ex.Message. The log gets the fuller text from
                // GetExceptionMessage under the QueryWayBill log type.
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(res);
        }

        /// <summary>
        /// 从绑大通查询订单数据
        /// </summary>
        /// <param name="BadatongWayBill"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillFromBadatong(BadatongWayBillModel BadatongWayBill)
        {
            HttpResponseModel res = new HttpResponseModel();
            res.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(BadatongWayBill.Token, out session) == false)
                {
                    res.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(res);
                }
                //销售员只能看自己下的单子
                if (CommonFunctionHelper.ValidSession(BadatongWayBill.Token, out session))
                {
                    if (session != null && !string.IsNullOrWhiteSpace(session.PostName))
                    {
                        if (session.PostName.Contains("销售"))
                            BadatongWayBill.SalerId = session.UserId;
                    }
                }

                List<BadatongWayBillModel> list = BadatongDALHelper.QueryWayBillFromBadatong(BadatongWayBill);
                // Paging applies only when page and limit are both positive; otherwise the whole
                // list is returned and count keeps its default. count holds the total before
                // slicing: 45 rows with page 3 and limit 20 skip 40, return rows 41–45, and count
                // stays 45.
                if (BadatongWayBill.page > 0 && BadatongWayBill.limit > 0)
                {
                    res.count = list.Count;
                    list = list.Skip((BadatongWayBill.page - 1) * BadatongWayBill.limit).Take(BadatongWayBill.limit).ToList();
                }

                res.code = HttpResponseCode.Success;
                res.data = list;
            }
            catch (Exception ex)
            {
                res.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(res);
        }
        /// <summary>
        /// 绑大通推单
        /// </summary>
        /// <param name="wayBillModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchCreateOrder(WayBillModels wayBillModels)
        {
            HttpResponseModel res = new HttpResponseModel();
            res.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(wayBillModels.Token, out session) == false)
                {
                    res.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(res);
                }
                // LoginCompany comes from the lowercased request URI. The same session object is
                // then shared by every item's helper call.
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // Count is read directly, so a null BadatongWayBills list throws and is reported
                // through the outer catch.
                int AllProc = wayBillModels.BadatongWayBills.Count;//可操作总量
                int ProcD = 0;//成功推单的
                int ErrProc = 0;//推送异常
                string ErrorMsg = "";//异常信息
                List<BadatongWayBillModel> BadatongWayBills = new List<BadatongWayBillModel>();
                foreach (var item in wayBillModels.BadatongWayBills)
                {
                    try
                    {
                        item.Token = wayBillModels.Token;
                        bool BatchCreateOrderRes = BadatongDALHelper.BatchCreateOrder(item, session);
                        // When the helper returns false, neither ProcD nor ErrProc goes up and
                        // ErrorMsg gets no text. The item shows up only as the gap between
                        // allCount and ProcessCount plus ErrorCount.
                        if (BatchCreateOrderRes)
                            ProcD++;
                    }
                    catch (Exception ex)
                    {
                        ErrProc++;
                        // The per-item catch lets the loop go on. Each failure adds a fragment
                        // that starts with a separator and the item Id.
                        ErrorMsg += string.Format("；{0}异常,{1}", item.Id, ex.Message);
                    }
                }

                // The batch succeeds only when every item succeeds, and an empty batch (AllProc =
                // ProcD = 0) counts as failure. Example: 5 items with 3 successes, 1 exception and
                // 1 false result return Fail with counts 5, 3 and 1.
                if (ProcD == 0 || ProcD != AllProc)
                {
                    //返回错误信息：全部推送错误，部分推送错误，推送正确都是0
                    var ErrorRes = new
                    {
                        allCount = AllProc,
                        ProcessCount = ProcD,
                        ErrorCount = ErrProc
                    };
                    res.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", ErrorMsg);
                    res.data = ErrorRes;
                    res.code = HttpResponseCode.Fail;
                    return Json(res);
                }

                // On full success only code changes; data and msg keep their defaults.
                res.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                res.msg = string.Format("批量推送失败：{0}！", ex.Message);
                logger.Error("批量推送失败", ex);
            }

            // Only paths that reach this line log the serialized response. The returns for a
            // rejected token and for a partial failure skip it.
            logger.Info(string.Format("推送完成，{0}", JsonConvert.SerializeObject(res)));
            return Json(res);
        }
        #endregion
    }
}
