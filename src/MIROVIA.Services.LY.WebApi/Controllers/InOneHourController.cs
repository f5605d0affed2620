/*
 * Serves three POST endpoints for one-hour waybills: a paged query, a push and a print, each
 * checking the token with CommonFunctionHelper.ValidSession before calling InOneHourDALHelper.
 * Every action starts from a Fail response and sets Success only after the helper result passes
 * its check, then returns the HttpResponseModel as JSON. Push and print both judge the PrintEntity
 * the helper returns: an Error value of "0" means success, and any other value passes Message
 * back. Exceptions are logged through CommonController.WriteErroLog under the QueryWayBill type,
 * with the session current at that moment.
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
    /// 1小时达运单查询
    /// </summary>
    public class InOneHourController : ApiController
    {
        /// <summary>
        /// 日志
        /// </summary>
        ILog logger = LogManager.GetLogger("logger");
        /// <summary>
        /// 运单查询
        /// </summary>
        /// <param name="inOneHourModel"></param>
        /// <returns></returns>

        [HttpPost]
        public IHttpActionResult QueryWayBillInfo(InOneHourModel inOneHourModel)
        {
            HttpResponseModel res = new HttpResponseModel();
            // Defaulting to Fail means the return for a rejected token and the catch path need not
            // set code.
            res.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(inOneHourModel.Token, out session) == false)
                {
                    res.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(res);
                }

                // The helper gets only the model, not the session.
                List<InOneHourModel> data = InOneHourDALHelper.QueryWayBillInfo(inOneHourModel);
                // Paging runs in memory only when page and limit are both positive, and count
                // records the total before paging. Example: 12 rows, page 2 and limit 5 return
                // rows 6–10 with count 12.
                if (inOneHourModel.page > 0 && inOneHourModel.limit > 0)
                { res.count = data.Count; data = data.Skip((inOneHourModel.page - 1) * inOneHourModel.limit).Take(inOneHourModel.limit).ToList(); }
                res.code = HttpResponseCode.Success;
                res.data = data;
            }
            catch (Exception ex)
            {
                res.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(res);
        }

        [HttpPost]
        public IHttpActionResult InOneHourPush(InOneHourModel inOneHourModel)
        {
            HttpResponseModel res = new HttpResponseModel();
            res.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(inOneHourModel.Token, out session) == false)
                {
                    res.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(res);
                }

                // The push result is a PrintEntity, the same type the print action gets.
                PrintEntity printEntity = InOneHourDALHelper.InOneHourPush(inOneHourModel);

                // Success needs a non-null entity whose Error is exactly the string "0". On
                // success only code is set and no data is returned.
                if (printEntity != null && printEntity.Error == "0")
                {
                    res.code = HttpResponseCode.Success;

                }
                else
                {
                    res.code = HttpResponseCode.Fail;
                    // Any other outcome passes the entity's Message back as the error text.
                    res.msg = printEntity.Message;
                }
            }
            catch (Exception ex)
            {
                res.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                // Push and print reuse the query's error text and the QueryWayBill log type.
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(res);
        }
        [HttpPost]
        public IHttpActionResult InOneHourPrint(InOneHourModel inOneHourModel)
        {
            HttpResponseModel res = new HttpResponseModel();
            res.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(inOneHourModel.Token, out session) == false)
                {
                    res.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(res);
                }

                PrintEntity printEntity = InOneHourDALHelper.Print(inOneHourModel);

                // When Error is "0", the whole PrintEntity goes back as data for the client to
                // use.
                if (printEntity.Error == "0")
                {

                    res.code = HttpResponseCode.Success;
                    res.data = printEntity;
                }
                else
                {
                    res.code = HttpResponseCode.Fail;
                    res.msg = printEntity.Message;
                }
            }
            catch (Exception ex)
            {
                res.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(res);
        }

    }
}
