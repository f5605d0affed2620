/*
 * Serves list, customer list, push, delete and add endpoints for MerchandiseCat message records.
 * Each action validates the request's Token, calls a DAL helper and returns an HttpResponseModel
 * as JSON, which stays Fail unless the helper reports success. List queries fetch everything and
 * then page in memory. Push_LY reloads the record by Id, finds the target customers, sends email
 * and/or SMS to each according to PushType, then writes the collected results back to
 * T_BD_MERCHANDISECATMSGPUSH. Exceptions in every action are logged through
 * CommonController.WriteErroLog under ErrorLogType.QueryWayBill.
 */
using log4net;
using System;
using System.Linq;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class MerchandiseCatController : ApiController
    {
        ILog logger = LogManager.GetLogger("logger");

        [HttpPost]
        public IHttpActionResult QueryList(MerchandiseCatModel MerchandiseCatModel)
        {
            HttpResponseModel Model = new HttpResponseModel();
            Model.code = HttpResponseCode.Fail;
            UserSession sessionUser = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(MerchandiseCatModel.Token, out sessionUser))
                {
                    Model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(Model);
                }

                var dataList = MerchandiseCatDALHelper.QueryList(MerchandiseCatModel);
                // With page 2 and limit 15, rows 16–30 are returned. If page or limit is 0 or
                // less, the full list is returned with count unset.
                if (MerchandiseCatModel.page > 0 && MerchandiseCatModel.limit > 0)
                {
                    Model.count = dataList.Count;
                    dataList = dataList.Skip((MerchandiseCatModel.page - 1) * MerchandiseCatModel.limit).Take(MerchandiseCatModel.limit).ToList();
                }
                Model.code = HttpResponseCode.Success;
                Model.data = dataList;
            }
            catch (Exception ex)
            {
                Model.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(sessionUser, ErrorLogType.QueryWayBill, "", false, ex.GetExceptionMessage());
            }
            return Json(Model);
        }

        [HttpPost]
        public IHttpActionResult MerchandiseCatGetCustomerList(MerchandiseCatModel MerchandiseCatModel)
        {
            HttpResponseModel Model = new HttpResponseModel();
            Model.code = HttpResponseCode.Fail;
            UserSession sessionUser = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(MerchandiseCatModel.Token, out sessionUser))
                {
                    Model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(Model);
                }

                var dataList = MerchandiseCatDALHelper.MerchandiseCatGetCustomerList(MerchandiseCatModel);
                // Unlike QueryList, count is set before the paging check, so the total is reported
                // even when no paging is requested.
                Model.count = dataList.Count;
                Model.code = HttpResponseCode.Success;
                // Success is already set above, so only an exception in the paging step could
                // still leave Fail, and the catch would then overwrite msg.
                if (MerchandiseCatModel.page > 0 && MerchandiseCatModel.limit > 0)
                {

                    dataList = dataList.Skip((MerchandiseCatModel.page - 1) * MerchandiseCatModel.limit).Take(MerchandiseCatModel.limit).ToList();
                }
                Model.data = dataList;
            }
            catch (Exception ex)
            {
                Model.msg = string.Format("查询客户失败：{0}！", ex.Message);
                CommonController.WriteErroLog(sessionUser, ErrorLogType.QueryWayBill, "", false, ex.GetExceptionMessage());
            }
            return Json(Model);
        }


        [HttpPost]
        public IHttpActionResult Push(MerchandiseCatModel MerchandiseCatModel)
        {
            HttpResponseModel Model = new HttpResponseModel();
            Model.code = HttpResponseCode.Fail;
            UserSession sessionUser = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(MerchandiseCatModel.Token, out sessionUser))
                {
                    Model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(Model);
                }

                // The helper reports its outcome as a string; only the exact text "true" counts as
                // success, and anything else, including "True", gives a Fail response.
                string result = MerchandiseCatDALHelper.Push(MerchandiseCatModel, sessionUser);
                if (result == "true")
                {

                    Model.code = HttpResponseCode.Success;

                }
                else
                {
                    Model.code = HttpResponseCode.Fail;
                    Model.msg = "推送失败";
                }
            }
            catch (Exception ex)
            {
                Model.msg = string.Format("推送失败失败：{0}！", ex.Message);
                CommonController.WriteErroLog(sessionUser, ErrorLogType.QueryWayBill, "", false, ex.GetExceptionMessage());
            }
            return Json(Model);
        }

        [HttpPost]
        public IHttpActionResult Push_LY(MerchandiseCatModel MerchandiseCatModel)
        {
            HttpResponseModel Model = new HttpResponseModel();
            Model.code = HttpResponseCode.Fail;
            UserSession sessionUser = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(MerchandiseCatModel.Token, out sessionUser))
                {
                    Model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(Model);
                }
                bool isSuccess = true;
                string isResult = "";
                // The incoming model is replaced by the stored record with the same Id, so from
                // here on only the database values drive the push, not the client's fields.
                MerchandiseCatModel = MerchandiseCatDALHelper.QueryList(new MerchandiseCatModel() { Id = MerchandiseCatModel.Id }).FirstOrDefault();
                // When no record matches the Id, nothing is sent or updated and isSuccess stays
                // true, so the response reports Success.
                if (MerchandiseCatModel != null)
                {
                    CustomerModel customerModel = new CustomerModel();
                    // Commas and spaces are trimmed only from the ends; for example, " ,A01,A02, "
                    // becomes "A01,A02", which is then used as the customer Number filter.
                    customerModel.Number = MerchandiseCatModel.MASSDISTRIBUTIONOBJECT.Trim(',',' ');
                    var customerList = CustomerDALHelper.QueryCustomer(customerModel, null);

                    foreach (V_CustomerModel customer in customerList)
                    {
                        // A null PushType throws here and ends in the outer catch with a Fail
                        // response. When PushType carries both the email and SMS keywords, or the
                        // all keyword, each customer gets both sends.
                        if (MerchandiseCatModel.PushType.Contains("全部") || MerchandiseCatModel.PushType.Contains("邮箱") || MerchandiseCatModel.PushType.Contains("邮件"))
                        {
                            HttpResponseModel result = LYPushDALHelper.EmailPush_LY(MerchandiseCatModel, customer.Email);
                            // The per-customer log line depends on the msg text, but isSuccess
                            // depends on the code. A Success code whose msg lacks the success
                            // phrase still adds a line to isResult without failing the push.
                            if (!result.msg.Contains("推送邮件成功"))
                            {
                                isResult += customer.Number + " " + result.msg + "<br />";
                            }
                            // One failed customer marks the whole push as Fail, but the loop
                            // carries on so that every customer is still attempted.
                            if (result.code != HttpResponseCode.Success)
                            {
                                isSuccess = false;
                            }
                        }
                        if (MerchandiseCatModel.PushType.Contains("全部") || MerchandiseCatModel.PushType.Contains("短信"))
                        {
                            var result = LYPushDALHelper.TelPush_LY(MerchandiseCatModel, customer.Tel);
                            // As with email, a message is recorded whenever the SMS success phrase
                            // is missing, and entries are joined with HTML line breaks for
                            // display.
                            if (!result.msg.Contains("推送短信成功"))
                            {
                                isResult += customer.Number + " " + result.msg + "<br />";
                            }
                            if (result.code != HttpResponseCode.Success)
                            {
                                isSuccess = false;
                            }
                        }
                    }

                    // The interpolated string turns {{0}} into a literal {0}, which string.Format
                    // then fills with the result text after single quotes are doubled. The row's
                    // status is set and the text is appended to FResult, even when isResult is
                    // empty and only the prefix and newline are added.
                    SqlHelper.ExecuteSQL(string.Format($@"update  T_BD_MERCHANDISECATMSGPUSH set FSENDSTATUS='已推送',FResult=FResult+'{{0}}'where fid=" + MerchandiseCatModel.Id.ToString(), ("推送结果: " + isResult + "\r\n").Replace("'", "''")));
                }
                if (isSuccess)
                {

                    Model.code = HttpResponseCode.Success;

                }
                else
                {
                    Model.code = HttpResponseCode.Fail;
                    // The accumulated per-customer messages, separated by HTML line breaks, become
                    // the error text shown to the caller.
                    Model.msg = isResult;
                }
            }
             catch (Exception ex)
            {
                Model.msg = string.Format("推送失败失败：{0}！", ex.Message);
                CommonController.WriteErroLog(sessionUser, ErrorLogType.QueryWayBill, "", false, ex.GetExceptionMessage());
            }
            return Json(Model);
        }

        [HttpPost]
        public IHttpActionResult Delete(MerchandiseCatModel MerchandiseCatModel)
        {
            HttpResponseModel Model = new HttpResponseModel();
            Model.code = HttpResponseCode.Fail;
            UserSession sessionUser = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(MerchandiseCatModel.Token, out sessionUser))
                {
                    Model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(Model);
                }

                // The helper's boolean decides the response; false gives Fail with a fixed message
                // and no exception detail.
                bool result = MerchandiseCatDALHelper.Delete(MerchandiseCatModel);
                if (result)
                {

                    Model.code = HttpResponseCode.Success;

                }
                else
                {
                    Model.code = HttpResponseCode.Fail;
                    Model.msg = "删除失败";
                }
            }
            catch (Exception ex)
            {
                Model.msg = string.Format("删除失败：{0}！", ex.Message);
                CommonController.WriteErroLog(sessionUser, ErrorLogType.QueryWayBill, "", false, ex.GetExceptionMessage());
            }
            return Json(Model);
        }

        [HttpPost]
        public IHttpActionResult Add(MerchandiseCatModel MerchandiseCatModel)
        {
            HttpResponseModel Model = new HttpResponseModel();
            Model.code = HttpResponseCode.Fail;
            UserSession sessionUser = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(MerchandiseCatModel.Token, out sessionUser))
                {
                    Model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(Model);
                }
                // LoginCompany is overwritten with a name that CommonCache derives from the
                // lowercased request URL, so the value the session originally held is not used
                // afterwards.
                sessionUser.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // Only for this one company name is DATEOFAPPLICATION replaced with the server's
                // local time. DateTime.Now.ToString() formats it with the server's current
                // culture, and any value the client sent is discarded.
                if (sessionUser.LoginCompany == "蓝翼")
                {
                    MerchandiseCatModel.DATEOFAPPLICATION = DateTime.Now.ToString();
                }


                // Any other company keeps whatever DATEOFAPPLICATION the client supplied,
                // including null.
                bool result = MerchandiseCatDALHelper.Add(MerchandiseCatModel);
                if (result)
                {

                    Model.code = HttpResponseCode.Success;

                }
                else
                {
                    Model.code = HttpResponseCode.Fail;
                    Model.msg = "添加失败";
                }
            }
            catch (Exception ex)
            {
                Model.msg = string.Format("添加失败：{0}！", ex.Message);
                CommonController.WriteErroLog(sessionUser, ErrorLogType.QueryWayBill, "", false, ex.GetExceptionMessage());
            }
            return Json(Model);
        }
    }
}
