/*
 * Provides POST endpoints that query waybills, print labels and batch-push waybills through
 * TdbomsDALHelper. Each returns an HttpResponseModel as JSON that starts as Fail and becomes
 * Success only after the helper call returns. The query and push actions need a valid token from
 * CommonFunctionHelper.ValidSession. The print action only checks that a CustNumer is present and
 * sends that value alone to the helper. The push action calls the helper once per item without the
 * session, counts successes and exceptions, and reports the counts whether or not the whole batch
 * succeeded.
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
    using MIROVIA.Services.LY.Model.TdbomsModel;

    /// <summary>
    /// ZQSU运单查询接口
    /// </summary>
    public class TdbomsController : ApiController
    {
        /// <summary>
        /// 日志
        /// </summary>
        ILog logger = LogManager.GetLogger("logger");

        #region 晋丰者世纪运单查询

        /// <summary>
        /// 从晋丰者世纪查询订单数据
        /// </summary>
        /// <param name="wayBill"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillFromTdboms(V_WayBillModel wayBill)
        {
            HttpResponseModel res = new HttpResponseModel();
            res.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                // A rejected token returns right away with code still Fail.
                if (CommonFunctionHelper.ValidSession(wayBill.Token, out session) == false)
                {
                    res.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(res);
                }
                //销售员只能看自己下的单子
                if (CommonFunctionHelper.ValidSession(wayBill.Token, out session))
                {
                    if (session != null && !string.IsNullOrWhiteSpace(session.PostName))
                    {
                        if (session.PostName.Contains("销售"))
                            wayBill.SalerId = session.UserId;
                    }
                }

                // A V_WayBillModel goes in and a list of WayBillModel comes out; only that output
                // list is paged.
                List<WayBillModel> list = TdbomsDALHelper.QueryWayBillFromTdboms(wayBill);

                // Paging applies only when page and limit are both positive, and count keeps the
                // total before slicing. Example: 30 rows, page 2 and limit 10 return rows 11–20
                // with count 30.
                if (wayBill.page > 0 && wayBill.limit > 0)
                {
                    res.count = list.Count;
                    list = list.Skip((wayBill.page - 1) * wayBill.limit).Take(wayBill.limit).ToList();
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
        /// 老绑大通：ZQSU运单打印-
        /// 新创建的 ：鲲鹏、顺丰、德邦 标签打印
        /// </summary>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult TdbomsPrint(V_WayBillModel queryModel)
        {
            HttpResponseModel res = new HttpResponseModel();
            res.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            HttpClient client = new HttpClient();
            try
            {

                // This action does no token check. A null model or a blank CustNumer is rejected
                // before any helper call, and session stays the placeholder used by the error log.
                if (queryModel == null ||
                    string.IsNullOrWhiteSpace(queryModel.CustNumer))
                {
                    res.msg = string.Format("订单号码是有误");
                    return Json(res);
                }


                // Only the customer number goes to the helper, its string comes back as data
                // without changes, and msg is cleared.
                string httpresult = TdbomsDALHelper.BatchGetOrderLabel(queryModel.CustNumer);
                res.code = HttpResponseCode.Success;
                res.data = httpresult;
                res.msg = "";
            }
            catch (Exception ex)
            {
                res.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(res);
        }

        /// <summary>
        /// 晋丰者世纪推单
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
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // Count is read before the loop, so a null tdbomsWayBills list throws and is
                // reported through the outer catch.
                int AllProc = wayBillModels.tdbomsWayBills.Count;//可操作总量
                int ProcD = 0;//成功推单的
                int ErrProc = 0;//推送异常
                string ErrorMsg = "";//异常信息
                List<TdbomsWayBillModel> TdbomsWayBills = new List<TdbomsWayBillModel>();
                foreach (var item in wayBillModels.tdbomsWayBills)
                {
                    try
                    {

                        item.Token = wayBillModels.Token;
                        // The helper receives only the item, whose Token was copied from the batch
                        // on the line above.
                        bool BatchCreateOrderRes = TdbomsDALHelper.BatchCreateOrder(item);
                        // A false result adds to neither counter and leaves ErrorMsg unchanged, so
                        // the item appears only in the gap between the counts.
                        if (BatchCreateOrderRes)
                        {
                            ProcD++;
                        }

                    }
                    catch (Exception ex)
                    {
                        ErrProc++;
                        // Each exception is recorded and the loop moves on to the next waybill.
                        ErrorMsg += string.Format("；{0}异常,{1}", item.Id, ex.Message);
                    }
                }

                // The batch counts as a success only if every item succeeded, and an empty list (0
                // of 0) is a failure. Example: 3 items with 3 successes return Success; 3 items
                // with 2 successes and 1 exception return Fail with counts 3, 2 and 1.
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
                else
                {
                    // Full success returns the same count shape, with ErrorCount 0 and
                    // ProcessCount equal to allCount.
                    var ErrorRes = new
                    {
                        allCount = AllProc,
                        ProcessCount = ProcD,
                        ErrorCount = ErrProc
                    };
                    res.code = HttpResponseCode.Success;
                    res.data = ErrorRes;
                    res.msg = "推送完成";
                }
            }
            catch (Exception ex)
            {
                res.msg = string.Format("批量推送失败：{0}！", ex.Message);
                logger.Error("批量推送失败", ex);
            }


            // The returns for a rejected token and for a partial failure skip this log. Full
            // success and outer exceptions reach it.
            logger.Info(string.Format("推送完成，{0}", JsonConvert.SerializeObject(res)));


            return Json(res);
        }

        #endregion
    }
}
