/*
 * Partial waybill Web API controller with POST handlers that query payable waybills, generate
 * invoice XML, import fees, export invoices and print receipt orders. Each handler starts with a
 * Fail response, resolves a UserSession from the request token, hands the work to
 * WayBillDALHelper, and sets Success only when the helper returns a usable result. Most handlers
 * accept either an internal or an external session and stamp the user with a company name looked
 * up from the lowercased request URL. Exceptions are caught and become a Fail response whose msg
 * carries the exception message, and most handlers also write an error log entry. Every handler
 * returns its result as JSON, so callers must read the code field rather than the HTTP status.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class WayBillController : ApiController
    {
        /// <summary>
        /// log4net logger resolved by the fixed name "logger", so it shares whatever appenders the
        /// configuration assigns to that name.
        /// </summary>
        private readonly log4net.ILog logger = log4net.LogManager.GetLogger("logger");

        /// <summary>
        /// Spreadsheet extensions listed in lower case, so any comparison against them has to use a
        /// lowercased extension.
        /// </summary>
        private static readonly string[] AllowedExtensions = new string[] { ".xlsx", ".xls", ".xlsm" };

        /// <summary>
        /// 查询网签电子支付运单信息
        /// 客户服务端用
        /// </summary>
        /// <param name="v_WayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillToPayInClient(V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            // The response is pessimistic: it stays Fail unless a later step explicitly promotes
            // it, so an early return or exception needs no extra handling.
            model.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                // && short-circuits, so the external session check runs only when the internal
                // check fails; the out user from whichever check ran last is the one used.
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out user)
                    && !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, out user))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }

                // The company name comes from the full request URL in lower case, so the same user
                // can be scoped to different companies depending on which host or path they
                // called.
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // Invalid paging is normalised rather than rejected: page 0 becomes 1, and a limit
                // of 0 becomes 99999, which in practice returns every row on one page.
                if (v_WayBillModel.page < 1)
                {
                    v_WayBillModel.page = 1;
                }
                if (v_WayBillModel.limit < 1)
                {
                    v_WayBillModel.limit = 99999;
                }

                var result = WayBillDALHelper.QueryWayBillToPayInClient(user, v_WayBillModel);
                if (v_WayBillModel.page > 0 && v_WayBillModel.limit > 0)
                {
                    // count holds the total number of matching rows before slicing, so the client
                    // can compute the page count. Example: 45 rows, page 3, limit 20 gives count
                    // 45, skips 40 and returns the last 5.
                    model.count = result.Count;
                    result = result.Skip((v_WayBillModel.page - 1) * v_WayBillModel.limit).Take(v_WayBillModel.limit).ToList();
                }

                model.code = HttpResponseCode.Success;
                model.data = result;
            }
            catch (Exception ex)
            {
                model.msg = string.Format("查询运单信息失败：{0}！", ex.Message);

                // The log call receives the user object, which is still the freshly constructed
                // empty session if the failure happened during the token check.
                CommonController.WriteErroLog(user, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }


        public IHttpActionResult GenerateInvoiceXml(List<V_WayBillModel> wayBillModelList)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            // The token is read from the first item only, so the whole batch is authorised by that
            // one item's token. With an empty list ti is null, and reading ti.Token throws inside
            // the try, which ends up as a Fail response.
            V_WayBillModel ti = wayBillModelList.FirstOrDefault();
            try
            {
                if (!CommonFunctionHelper.ValidSession(ti.Token, out user)
                    && !CommonFunctionHelper.ExternalValidSession(ti.Token, out user))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }

                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                string errMsg = "";
                // The helper returns a zip file path on success or an empty string on failure, and
                // reports its reason through errMsg.
                string zipFile = WayBillDALHelper.GenerateXml_WayBillInvoice(user, wayBillModelList, ref errMsg);

                if (zipFile != "")
                {
                    // On success the zip path is sent back in msg, not in data, so the client must
                    // read the file location from the message field.
                    model.msg = zipFile;
                    model.code = HttpResponseCode.Success;
                }
                else
                {
                    model.msg = errMsg;
                }

            }
            catch (Exception ex)
            {
                model.msg = string.Format("生成XMl：{0}！", ex.Message);

                CommonController.WriteErroLog(user, "生成XMl", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// 导入计划外成本及运费
        /// </summary>
        /// <param name="channelNo"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ImportWaybillFee(ChannelNo channelNo)
        {
            var model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(channelNo.Token, out user))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                // The importing user's id is written onto the request object before it is passed
                // to the DAL, which records it as the creator.
                channelNo.CreaterId = user.UserId;
                bool result = WayBillDALHelper.ImportWaybillFee(channelNo);

                // If the import returns false, the response stays Fail with an empty msg, so the
                // client gets no reason.
                if (result)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "导入运费成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("导入运费失败：{0}！", ex.Message);
            }
            return Json(model);
        }

        /// <summary>
        /// 导出发票
        /// </summary>
        /// <param name="wayBillModelList"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExportInvoice_LY(List<V_WayBillModel> wayBillModelList)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            // As in GenerateInvoiceXml, the first list item's token authorises the entire export.
            V_WayBillModel ti = wayBillModelList.FirstOrDefault();
            try
            {
                if (!CommonFunctionHelper.ValidSession(ti.Token, out user)
                    && !CommonFunctionHelper.ExternalValidSession(ti.Token, out user))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }

                string path = "";
                path = WayBillDALHelper.ExportInvoice_LY(user, wayBillModelList);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    model.code = HttpResponseCode.Success;
                    // The exported file path is returned in msg. A blank path leaves the response
                    // as Fail with no message.
                    model.msg = path.ToString();
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("{0}！", ex.Message);

                CommonController.WriteErroLog(user, "导发票", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }
        [HttpPost]
        public IHttpActionResult PrintReceiptOrder(V_WayBillModel model)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(model.Token, out user)
                    && !CommonFunctionHelper.ExternalValidSession(model.Token, out user))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string fileName = "";
                // true selects this handler's receipt output and PrintReceiptOrderPdf passes
                // false, otherwise the two handlers are identical; the file name goes in data.
                fileName = WayBillDALHelper.PrintReceiptOrder_WQ(user, model, true);
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    response.code = HttpResponseCode.Success;
                    response.data = fileName;
                }

            }
            catch (Exception ex)
            {
                response.msg = string.Format("{0}！", ex.Message);

                CommonController.WriteErroLog(user, "打印收货单", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        [HttpPost]
        public IHttpActionResult PrintReceiptOrderPdf(V_WayBillModel model)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(model.Token, out user)
                    && !CommonFunctionHelper.ExternalValidSession(model.Token, out user))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string fileName = "";
                // Same as PrintReceiptOrder except for the false flag, and failures are logged
                // under the same label, so log entries cannot tell the two handlers apart.
                fileName = WayBillDALHelper.PrintReceiptOrder_WQ(user, model, false);
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    response.code = HttpResponseCode.Success;
                    response.data = fileName;
                }

            }
            catch (Exception ex)
            {
                response.msg = string.Format("{0}！", ex.Message);

                CommonController.WriteErroLog(user, "打印收货单", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }
    }
}
