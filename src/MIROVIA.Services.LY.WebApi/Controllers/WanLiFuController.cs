/*
 * Exposes WanLiFu operations as POST actions: waybill query, push, product list, label print and
 * tracking. Each action checks the caller's token with CommonFunctionHelper.ValidSession,
 * delegates the work to WanLiFuDALHelper, and wraps the result in an HttpResponseModel that
 * defaults to Fail. Any exception becomes a prefixed message in the response and is logged with
 * ErrorLogType.QueryWayBill. No state is shared between actions, and they can be called in any
 * order.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using log4net;
using MIROVIA.Services.LY.DAL;
using Newtonsoft.Json;
using System.Net.Http.Formatting;
using System.Transactions;
using Newtonsoft.Json.Linq;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.DAL.ToolDAL;
using System.Security.Cryptography;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 万里孚对接类
    /// </summary>
    public class WanLiFuController : ApiController
    {
        private ILog logger = LogManager.GetLogger("logger");
        /// <summary>
        /// 查询运单信息
        /// </summary>
        /// <param name="WanLiFuModel">查询条件</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillInfo(WanLiFuModel WanLiFuModel)
        {
            HttpResponseModel hm = new HttpResponseModel();
            // Fail is the default, so a rejected token or an exception returns a failure without
            // further changes.
            hm.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                // Only ValidSession is consulted here; there is no fallback to an external session
                // check.
                if (!CommonFunctionHelper.ValidSession(WanLiFuModel.Token, ref session))
                {
                    hm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hm);
                }
                
                int count = 0;
                //查询运单信息
                DataTable dataTable = WanLiFuDALHelper.QueryWayBillInfo(WanLiFuModel,ref count);
                hm.code = HttpResponseCode.Success;
                hm.data = dataTable;
                hm.count = count;
            }
            catch (Exception ex)
            {
                hm.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                // Logged under the QueryWayBill type with the full exception text, while the
                // caller gets only ex.Message.
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hm);
        }
        #region 推送
        /// <summary>
        /// 推送
        /// </summary>
        /// <param name="WanLiFuModel">查询条件</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WanLiFuPush(WanLiFuModel WanLiFuModel)
        {
            HttpResponseModel hm = new HttpResponseModel();
            hm.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(WanLiFuModel.Token, ref session))
                {
                    hm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hm);
                }
                //推送到万里孚
                Root rt = WanLiFuDALHelper.WanLiFuPush(WanLiFuModel);
                // result_code 0 is the only success value; the remote message is returned in both
                // cases.
                if(rt.result_code == 0)
                {
                    hm.code = HttpResponseCode.Success;
                }
                else
                {
                    hm.code = HttpResponseCode.Fail;
                }
                hm.msg = rt.message;
            }
            catch (Exception ex)
            {
                hm.msg = string.Format("推送失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hm);
        }
        #endregion

        #region 万里孚获取渠道产品列表
        /// <summary>
        /// 万里孚获取渠道产品列表
        /// </summary>
        /// <param name="WanLiFuModel">查询条件</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WanLiFuGetProductList(WanLiFuModel WanLiFuModel)
        {
            HttpResponseModel hm = new HttpResponseModel();
            hm.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(WanLiFuModel.Token, ref session))
                {
                    hm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hm);
                }
                //查询
                object query = WanLiFuDALHelper.GetProductList(WanLiFuModel);
                hm.code = HttpResponseCode.Success;
                hm.data = query;
            }
            catch (Exception ex)
            {
                hm.msg = string.Format("打单失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hm);
        }
        #endregion

        #region 万里孚打印
        /// <summary>
        /// 万里孚打印
        /// </summary>
        /// <param name="WanLiFuModel">查询条件</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WanLiFuPrint(WanLiFuModel WanLiFuModel)
        {
            HttpResponseModel hm = new HttpResponseModel();
            hm.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(WanLiFuModel.Token, ref session))
                {
                    hm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hm);
                }
                // The print result is a single string placed directly in data.
                string query = WanLiFuDALHelper.Print(WanLiFuModel);
                hm.code = HttpResponseCode.Success;
                hm.data = query;
            }
            catch (Exception ex)
            {
                hm.msg = string.Format("打单失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hm);
        }
        #endregion

        [HttpPost]
        public IHttpActionResult WanLiFuTrack(WanLiFuModel WanLiFuModel)
        {
            HttpResponseModel hm = new HttpResponseModel();
            hm.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(WanLiFuModel.Token, ref session))
                {
                    hm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hm);
                }
                // Tracking uses only FTRACKNO from the request, with null as the helper's second
                // argument.
                var data = WanLiFuDALHelper.WanLiFuTrack(WanLiFuModel.FTRACKNO, null);
                hm.code = HttpResponseCode.Success;
                hm.data = data;
            }
            catch (Exception ex)
            {
                // Failures use the same message prefix as the print action and are logged under
                // the same type.
                hm.msg = string.Format("打单失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hm);
        }
    }

}
