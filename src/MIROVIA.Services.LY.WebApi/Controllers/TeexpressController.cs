/*
 * Web API for the third-party 递派 integration, offering a paged order query and a batch push. Both
 * actions validate the model's Token through ValidSession before calling TeexpressDALHelper, and
 * both return an HttpResponseModel whose code starts as Fail. The batch push reloads each order by
 * Id through the same query helper before passing it on, so the push works from the stored order
 * rather than from the posted fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 第三方对接递派api
    /// </summary>
    public class TeexpressController : ApiController
    {
        log4net.ILog logger = log4net.LogManager.GetLogger("logger");

        /// <summary>
        /// 查询递派订单信息
        /// </summary>
        /// <param name="diPaiOrder"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryDiPaiOrderFromTeexpress(DiPaiOrderModel diPaiOrder)
        {
            //响应信息
            HttpResponseModel responseData = new HttpResponseModel() { code = HttpResponseCode.Fail }; 
            
            UserSession user = new UserSession();

            try
            {
                //验证token返回数据
                if (!CommonFunctionHelper.ValidSession(diPaiOrder.Token, ref user))
                {
                    responseData.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseData);
                }
                //获取运单数据
                List<DiPaiOrderModel> models = TeexpressDALHelper.QueryDiPaiOrderFromTeexpress(diPaiOrder);

                //分页
                if (diPaiOrder.page > 0 && diPaiOrder.limit > 0)
                {
                    // 总记录数
                    responseData.count = models.Count;
                    // count holds the full total before slicing, and page is 1-based: page 2 with
                    // limit 10 skips 10 rows. A page or limit of 0 or less returns the whole list
                    // without count.
                    models = models.Skip((diPaiOrder.page - 1) * diPaiOrder.limit).Take(diPaiOrder.limit).ToList();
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

        /// <summary>
        /// 批量创建订单
        /// </summary>
        /// <param name="batchDiPaiOrder"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchCreateOrder(BatchDiPaiOrderModel batchDiPaiOrder)
        {
            HttpResponseModel responseData = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession user = new UserSession();

            try
            {
                //获取Token，并判断
                if (!CommonFunctionHelper.ValidSession(batchDiPaiOrder.Token, ref user))
                {
                    responseData.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseData);
                }

                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                #region 批量导入
                // Orders are handled one by one, and an exception on one is recorded and the loop
                // moves on. A false return counts as neither success nor error.
                int all = batchDiPaiOrder.TeexpressOrders.Count;
                int succ = 0;
                int err = 0;
                string errMsg = "";
                foreach (var one in batchDiPaiOrder.TeexpressOrders)
                {
                    try
                    {
                        one.Token = batchDiPaiOrder.Token;
                        //查询单张订单信息
                        DiPaiOrderModel diPaiOrderModel = TeexpressDALHelper.QueryDiPaiOrderFromTeexpress(new DiPaiOrderModel() { Id = one.Id }).ToList().FirstOrDefault();
                        //判断是否认领成功
                        bool isOk = TeexpressDALHelper.BatchCreateOrder(diPaiOrderModel, user);
                        if (isOk) succ ++;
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
                    // Any shortfall, including an empty list, fails the response with the counts
                    // and collected errors. This early return skips the final log line.
                    var ts = new { all, succ, err };
                    responseData.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", errMsg);
                    responseData.data = ts;
                    responseData.code = HttpResponseCode.Fail;
                    return Json<HttpResponseModel>(responseData);
                }
                responseData.code = HttpResponseCode.Success;
                var t = new { all, succ, err };
                responseData.data = t;
                responseData.msg = "推送完成";
                #endregion
            }
            catch (Exception ex)
            {
                responseData.msg = string.Format("批量推送失败：{0}！", ex.Message);
                logger.Error("批量推送失败", ex);
            }

            // This log records the success path and the outer-exception path.
            logger.Info("推送完成，" + Newtonsoft.Json.JsonConvert.SerializeObject(responseData));

            return Json<HttpResponseModel>(responseData);
        }
    }
}
