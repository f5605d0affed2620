/*
 * Web API endpoints for K5 waybills: label printing, a paged waybill query and a batch order push.
 * Each action except test first checks the request's Token with CommonFunctionHelper.ValidSession,
 * which fills the UserSession. It then passes the request model, and for most calls the session,
 * to K5DALHelper and wraps the outcome in an HttpResponseModel whose code starts as Fail. In the
 * try-guarded actions, exceptions become the msg text and are logged instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using log4net;
using System.Net.Sockets;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class K5Controller : ApiController
    {
        log4net.ILog logger = log4net.LogManager.GetLogger("logger");

        /// <summary>
        /// POST action with no token check and no response body; it only calls
        /// K5DALHelper.SearchShnner, so any exception from that call is not caught here.
        /// </summary>
        [HttpPost]
        public void test()
        {
            K5DALHelper.SearchShnner();
        }
        /// <summary>
        /// 批量打印k5-varify
        /// </summary>
        /// <param name="K5WayBill"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult K5Print(K5WayBillModel K5WayBill)
        {
            // The code starts as Fail, so the early token return and the catch path both report
            // failure unless the success lines below are reached.
            HttpResponseModel responseData = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession user = new UserSession();
            try
            {
                //验证token返回数据
                if (!CommonFunctionHelper.ValidSession(K5WayBill.Token, ref user))
                {
                    responseData.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseData);
                }
                // The company name comes from the lowercased request URL through CommonCache and
                // is stored on the session before the DAL call, which receives that session.
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                //获取运单数据
                string Datastr = K5DALHelper.BatchGetOrderLabel(K5WayBill, user);

                responseData.code = HttpResponseCode.Success;
                responseData.data = Datastr;
            }
            catch (Exception ex)
            {
                // Errors are logged under the QueryWayBill type with the full exception text,
                // while the client only sees ex.Message.
                responseData.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(user, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            //返回
            return Json<HttpResponseModel>(responseData);
        }

        [HttpPost]
        public IHttpActionResult QueryWayBillFromK5(K5WayBillModel K5WayBill)
        {
            //响应信息
            HttpResponseModel responseData = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession user = new UserSession();

            try
            {
                //验证token返回数据
                if (!CommonFunctionHelper.ValidSession(K5WayBill.Token, ref user))
                {
                    responseData.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseData);
                }
                // The token is checked a second time; when the caller's PostName contains 销售, the
                // filter's SalerId is replaced with the caller's own UserId before the query runs.
                if (CommonFunctionHelper.ValidSession(K5WayBill.Token, ref user))
                {
                    if (user != null && !string.IsNullOrWhiteSpace(user.PostName) && user.PostName.Contains("销售"))
                        K5WayBill.SalerId = user.UserId;
                }

                //获取运单数据
                List<K5WayBillModel> models = K5DALHelper.QueryWayBillFromK5(K5WayBill);

                //分页
                if (K5WayBill.page > 0 && K5WayBill.limit > 0)
                {
                    // 总记录数
                    responseData.count = models.Count;
                    // count holds the full total before slicing, and page is 1-based: page 2 with
                    // limit 10 skips 10 rows and takes the next 10. When page or limit is 0 or
                    // less, the whole list is returned and count is left unset.
                    models = models.Skip((K5WayBill.page - 1) * K5WayBill.limit).Take(K5WayBill.limit).ToList();
                }

                responseData.code = HttpResponseCode.Success;
                responseData.data = models;
            }
            catch (Exception ex)
            {
                responseData.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(user, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            //返回
            return Json<HttpResponseModel>(responseData);
        }

        [HttpPost]
        public IHttpActionResult BatchCreateOrder(WayBillModels wayBillModels)
        {
            HttpResponseModel responseData = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession user = new UserSession();

            try
            {
                //获取Token，并判断
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, ref user))
                {
                    responseData.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseData);
                }

                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                #region 批量导入
                // Each waybill is pushed on its own, so one exception does not stop the rest, and
                // each item gets the batch Token copied onto it. A false return counts as neither
                // success nor error, so err can be smaller than all minus succ.
                int all = wayBillModels.K5WayBills.Count;
                int succ = 0;
                int err = 0;
                string errMsg = "";
                foreach (var one in wayBillModels.K5WayBills)
                {
                    try
                    {
                        one.Token = wayBillModels.Token;
                        bool isOk = K5DALHelper.BatchCreateOrder(one, user);
                        //判断
                        if (isOk) succ++;
                    }
                    catch (Exception ex)
                    {
                        err++;
                        errMsg += string.Format("；{0}异常,{1}", one.Id, ex.Message);
                    }
                }
                //未完全成功
                if (succ == 0 || succ != all)
                {
                    // Any shortfall fails the whole response, including an empty list (all 0, succ
                    // 0). For example, 3 items where 2 return true and 1 throws give {all 3, succ
                    // 2, err 1} with code Fail and the collected error text.
                    var ts = new { all, succ, err };
                    responseData.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", errMsg);
                    responseData.data = ts;
                    responseData.code = HttpResponseCode.Fail;
                    logger.Info("CheckWaybill完成，" + Newtonsoft.Json.JsonConvert.SerializeObject(responseData));
                    return Json<HttpResponseModel>(responseData);
                }


                #endregion

                var t = new { all, succ, err };
                responseData.code = HttpResponseCode.Success;
                responseData.data = t;
                responseData.msg = "推送完成";
            }
            catch (Exception ex)
            {
                // The outer catch handles failures outside the per-item try, such as a null
                // K5WayBills list throwing on Count.
                responseData.msg = string.Format("批量推送失败：{0}！", ex.Message);
                logger.Error("批量推送失败", ex);
            }

            // This log runs for both the success path and the outer-exception path, but not for
            // the early returns above.
            logger.Info("推送完成，" + Newtonsoft.Json.JsonConvert.SerializeObject(responseData));

            return Json<HttpResponseModel>(responseData);
        }
    }
}
