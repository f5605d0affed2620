/*
 * Exposes HTTP POST actions to record, query, view images of, delete and edit intercepted
 * waybills, plus update a waybill remark. Each action follows one shape: build a response whose
 * code starts as Fail, validate the request's Token with CommonFunctionHelper.ValidSession to
 * obtain a UserSession, pass that session and the request model to the matching
 * WayBillTwoDALHelper method, then map the result into code, msg and data and return it through
 * Json. An exception thrown inside an action's try block becomes a text message in msg while the
 * code stays Fail. The query action pages its results in memory after counting them, and the image
 * action also sets the session's company from the request URL before calling the data layer.
 */
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using log4net;
using System;
using System.Linq;
using System.Web.Http;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 运单二类
    /// </summary>
    public class WayBillTwoController : ApiController
    {
        #region 日志
        /// <summary>
        /// 日志
        /// </summary>
        private ILog logger = LogManager.GetLogger("logger");

        #endregion

        /// <summary>
        /// 拦截运单录入接口
        /// </summary>
        [HttpPost]
        public IHttpActionResult InsertInterceptWaybill(InterceptWaybillModel interceptWaybillModel)
        {
            // Starting at Fail means any path that does not explicitly set Success, such as a
            // rejected token or a caught exception, reports failure.
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            // This instance is replaced through ValidSession's out parameter and is only used
            // after validation succeeds.
            UserSession session = new UserSession();
            try
            {
                //验证Token 是否有效，并根据Token 返回登录信息
                if (!CommonFunctionHelper.ValidSession(interceptWaybillModel.Token, out session))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // The data-layer result carries a success flag plus failCount and failMsg for the
                // failure text; for example, failCount 2 and failMsg "X" produce "2条失败，详情：X".
                var dALReturn = WayBillTwoDALHelper.InsertInterceptWaybill(session, interceptWaybillModel);
                if (!dALReturn.result)
                {
                    httpResponse.code = HttpResponseCode.Fail;
                    httpResponse.msg = string.Format("{0}条失败，详情：{1}", dALReturn.failCount, dALReturn.failMsg);
                }
                else
                {
                    httpResponse.data = "成功";
                    httpResponse.code = HttpResponseCode.Success;
                }
            }
            catch (Exception ex)
            {
                // The exception message is sent back to the client in msg, and the code keeps the
                // Fail value set at the start.
                httpResponse.msg = string.Format("失败，原因：{0}！", ex.Message);
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 拦截运单查询
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryInterceptWaybill(InterceptWaybillModel interceptWaybillModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            try
            {
                //验证Token 是否有效，并根据Token 返回登录信息
                if (!CommonFunctionHelper.ValidSession(interceptWaybillModel.Token, out session))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // The data layer returns every matching record, and paging below is applied to
                // that full list.
                var list = WayBillTwoDALHelper.QueryInterceptWaybill(session, interceptWaybillModel);
                // The count is taken before paging, so the client receives the total number of
                // matches rather than the size of the returned page.
                httpResponse.count = list.Count;
                // Paging applies only when both page and limit are positive; otherwise the whole
                // list is returned. The page number is 1-based: page 3 with limit 20 skips 40
                // records and takes up to 20, giving records 41 to 60, and a page past the end
                // yields an empty list.
                if (interceptWaybillModel.page > 0 && interceptWaybillModel.limit > 0)
                {
                    list = list.Skip((interceptWaybillModel.page - 1) * interceptWaybillModel.limit).Take(interceptWaybillModel.limit).ToList();
                }
                httpResponse.data = list;
                httpResponse.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询失败，原因：{0}！", ex.Message);
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 图片查看
        /// </summary>
        [HttpPost]
        public IHttpActionResult SeeImage(SeeImageModel seeImageModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            // Here the token check runs before the try block, so an exception from ValidSession is
            // not turned into the JSON failure response.
            UserSession session = new UserSession();
            //验证Token 是否有效，并根据Token 返回登录信息
            if (!CommonFunctionHelper.ValidSession(seeImageModel.Token, out session))
            {
                httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                return Json(httpResponse);
            }
            // Sets LoginCompany from the lowercased full request URL after the token check and
            // before the data-layer call, so SeeImage receives it on the session.
            session.LoginCompany = CommonCache.GetCompanyName(Request.RequestUri.ToString().ToLower());
            try
            {
                var model= WayBillTwoDALHelper.SeeImage(session, seeImageModel);
                // Whatever object the data layer returns is passed through unchanged as data.
                httpResponse.data = model;
                httpResponse.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询失败，原因：{0}！", ex.Message);
            }
            return Json(httpResponse);
        }


        /// <summary>
        /// 删除记录
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeletInterceptWaybill(InterceptWaybillModel interceptWaybillModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            // Delete, modify and remark update all validate the token outside the try block, like
            // the image action.
            UserSession session = new UserSession();
            //验证Token 是否有效，并根据Token 返回登录信息
            if (!CommonFunctionHelper.ValidSession(interceptWaybillModel.Token, out session))
            {
                httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                return Json(httpResponse);
            }
            try
            {
                var dalReturn = WayBillTwoDALHelper.DeletInterceptWaybill(session, interceptWaybillModel);
               
                // Both branches set code to Success, so a client can tell success from failure
                // only by msg being "成功" or "失败".
                if (dalReturn.result)
                {
                    httpResponse.msg = "成功";
                    httpResponse.code = HttpResponseCode.Success;
                }
                else
                {
                    httpResponse.msg = "失败";
                    httpResponse.code = HttpResponseCode.Success;
                }
            }
            catch (Exception ex)
            {
                // The code remains Fail only when the data layer throws.
                httpResponse.msg = string.Format("删除失败，原因：{0}！", ex.Message);
            }
            return Json(httpResponse);
        }



        /// <summary>
        /// 修改拦截记录
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyInterceptWaybill(InterceptWaybillModel interceptWaybillModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            //验证Token 是否有效，并根据Token 返回登录信息
            if (!CommonFunctionHelper.ValidSession(interceptWaybillModel.Token, out session))
            {
                httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                return Json(httpResponse);
            }
            try
            {
                // Unlike the delete action, a false result here sets code to Fail.
                var dalReturn = WayBillTwoDALHelper.ModifyInterceptWaybill(session, interceptWaybillModel);
                
                if (dalReturn.result)
                {
                    httpResponse.msg = "成功";
                    httpResponse.code = HttpResponseCode.Success;
                }
                else
                {
                    httpResponse.msg = "失败";
                    httpResponse.code = HttpResponseCode.Fail;
                }
            }
            catch (Exception ex)
            {
                // The caught exception text is returned in msg with the code still Fail.
                httpResponse.msg = string.Format("删除失败，原因：{0}！", ex.Message);
            }
            return Json(httpResponse);
        }


        /// <summary>
        /// 修改拦截备注
        /// </summary>
        [HttpPost]
        public IHttpActionResult UpdateWaybillRemark(UpdateWaybillRemark updateWaybillRemark)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            //验证Token 是否有效，并根据Token 返回登录信息
            if (!CommonFunctionHelper.ValidSession(updateWaybillRemark.Token, out session))
            {
                httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                return Json(httpResponse);
            }
            try
            {
                // The remark update takes its own request model, which carries the Token checked
                // above, and is mapped to the response the same way as the modify action.
                var dalReturn = WayBillTwoDALHelper.UpdateWaybillRemark(session, updateWaybillRemark);
                
                if (dalReturn.result)
                {
                    httpResponse.msg = "成功";
                    httpResponse.code = HttpResponseCode.Success;
                }
                else
                {
                    httpResponse.msg = "失败";
                    httpResponse.code = HttpResponseCode.Fail;
                }
            }
            catch (Exception ex)
            {
                // As in the other actions, a thrown exception leaves code at Fail and returns the
                // exception message in msg.
                httpResponse.msg = string.Format("删除失败，原因：{0}！", ex.Message);
            }
            return Json(httpResponse);
        }


    }
}
