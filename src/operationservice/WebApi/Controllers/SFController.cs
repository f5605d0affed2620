/*
 * Handles three POST actions: a paged waybill-info query, pushing an order through
 * SF_DALHelper.CREATE_ORDER, and printing a single waybill's label by tracking number and then
 * raising its print count. Each action validates the request token first and builds a response
 * that starts as Fail. It sets Success only when the helper reports it, and it turns exceptions
 * into a message plus an error log tagged with a string name.
 */
using log4net;
using System;
using System.Linq;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.SF;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class SFController : ApiController
    {
        ILog logger = log4net.LogManager.GetLogger("logger");

        [HttpPost]
        public IHttpActionResult QueryWayBillInfo(SF_Model inOneHourModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(inOneHourModel.Token, ref userSession))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // The whole result is loaded first; paging below slices it in memory.
                var wayBillInfos = SF_DALHelper.QueryWayBillInfo(inOneHourModel);

                //分页
                if (inOneHourModel.page > 0 && inOneHourModel.limit > 0)
                {
                    // count is the total before slicing, and page is 1-based: page 2 with limit 50
                    // skips 50 items. With a zero or negative page or limit, the full list is
                    // returned and count is not set.
                    hrm.count = wayBillInfos.Count;
                    wayBillInfos = wayBillInfos.Skip((inOneHourModel.page - 1) * inOneHourModel.limit).Take(inOneHourModel.limit).ToList();
                }

                hrm.code = HttpResponseCode.Success;

                hrm.data = wayBillInfos;

            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "顺丰QueryWayBillInfo", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        [HttpPost]
        public IHttpActionResult SF_SG_Push(SF_Model inOneHourModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(inOneHourModel.Token, ref userSession))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                DecryptMsgResult generalModel = new DecryptMsgResult();
                // The helper's result replaces the empty instance created above. A null result or
                // success set to false gives Fail, with the helper's msg or a fixed message when
                // there is no result.
                generalModel = SF_DALHelper.CREATE_ORDER(inOneHourModel);
                if (generalModel != null && generalModel.success)
                {
                    hrm.code = HttpResponseCode.Success;
                }
                else
                {
                    hrm.code = HttpResponseCode.Fail;
                    if (generalModel != null)
                    {
                        hrm.msg = generalModel.msg;
                    }
                    else
                    {
                        hrm.msg = "推单失败！调用推单接口失败";
                    }
                }

            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("顺丰推送失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "SF_SG_Push", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        [HttpPost]
        public IHttpActionResult SF_SG_Print(SF_Model inOneHourModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(inOneHourModel.Token, ref userSession))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }


                // ids must be a single numeric waybill Id, because long.Parse throws on a list or
                // non-numeric text, and that error is reported by the catch. Only the first
                // matching waybill is used.
                var waybillModel = WayBillDALHelper.QueryWayBill(null, new V_WayBillModel()
                {
                    Id = long.Parse(inOneHourModel.ids)

                }).FirstOrDefault();

                // A missing waybill returns Fail with a message, before any print call is made.
                if (waybillModel == null)
                {
                    hrm.msg = "打印失败，找不到该运单";
                    return Json(hrm);
                }

                DecryptMsgResult generalModel = new DecryptMsgResult();
                // Printing is requested by the waybill's TrackNo, wrapped in a one-element list.
                generalModel = SF_DALHelper.IECS_PRINT_ORDER(new System.Collections.Generic.List<string>() { waybillModel.TrackNo });
                if (generalModel.success)
                {
                    // FPRINTCOUNT is increased by one only after the print call reports success,
                    // so failed prints are not counted.
                    int updateCount = SqlHelper.ExecuteSQL(string.Format($"update T_SAL_WAYBILL set FPRINTCOUNT=FPRINTCOUNT+1 where FID={long.Parse(inOneHourModel.ids)}"), null);
                    // The helper's data is passed to the client unchanged.
                    hrm.data = generalModel.data;
                    hrm.code = HttpResponseCode.Success;
                }
                else
                {
                    hrm.msg = generalModel.msg;
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("打印顺丰单：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "SF_SG_Print", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }
    }
}
