/*
 * Serves Web API endpoints that cancel, split, restore and receive waybills, edit their remarks,
 * clear their points and coupons, recalculate freight in batches, place orders, and add, delete or
 * query shipping marks. Each endpoint starts from a response model set to Fail and resolves a
 * UserSession from the request token. Most endpoints try the internal session check first and then
 * the external one, both filling the same session by ref. Most work is then handed to
 * WayBillDALHelper; cancelling and unbinding build SQL batches here and run them through
 * SqlHelper. Several endpoints also set the session's company from the lowercased request URL
 * through CommonCache.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;
using log4net;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class WayBillController : ApiController
    {
        /// <summary>
        /// 取消已选定的运单
        /// </summary>
        /// <returns>取消成功与否</returns>
        public IHttpActionResult CacalWaybill()
        {
            // The code starts as Fail, so any early return, or a zero result from the update,
            // reports failure without setting it again.
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;

            // Created before the try so the catch block can pass it to the error log, even when
            // the token check never filled it.
            var us = new UserSession();
            try
            {
                // The raw body is URL-decoded as a whole and then parsed as Conditions, so the
                // endpoint expects an encoded JSON string rather than a bound model.
                var barStr = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
                var condition = Transformation.ToObject<Conditions>(barStr);

                //解密+号
                condition.Token = condition.Token.Replace("+", "%2B").Replace(" ", "%2B");

                //判断是否是子账户
                if (!CommonFunctionHelper.ValidSession(condition.Token, ref us) && !CommonFunctionHelper.ExternalValidSession(condition.Token, ref us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // ids must be a comma-separated list of integers; each may be negative and may
                // have spaces around it. For example, "12, 34,-5" passes, while "12;34" or an
                // empty string fails. The text is later placed as-is inside every IN (...) clause
                // below.
                if (condition.ids == null || !Regex.IsMatch(condition.ids, @"^\s*-?\d+\s*(,\s*-?\d+\s*)*$"))
                {
                    hrm.msg = "运单编号格式错误！";
                    return Json(hrm);
                }

                // A separate session object is used so the external check here does not overwrite
                // us, which was already resolved above.
                UserSession ts = new UserSession();
                // This check applies only when the token is an external session. If any listed
                // waybill has a customer id (null counted as 0) that differs from the external
                // user's id, the whole batch is rejected. For example, ids "5,6" with waybill 6
                // owned by customer 9 and user 7 fails.
                if (CommonFunctionHelper.ExternalValidSession(condition.Token, ref ts) && SqlHelper.Query("select 1 from T_SAL_WAYBILL where fid in(" + condition.ids + ") and isnull(FCUSTOMERID,0)<>" + ts.UserId).Tables[0].Rows.Count > 0)
                {
                    hrm.msg = string.Format("取消的运单中有其他客户的运单！");
                    return Json(hrm);
                }

                //运单已经付款的数据不允许取消，必须先归还金额
                string queryPayment = "select count(1)  countVal from T_AR_WRITEOFFRECORDS where FSRCID in("+ condition.ids + ") and FDISABLESTATUS=0 ;";

                //取消前处理数据
                queryPayment += "select * from T_SAL_WAYBILL_E where FWAYBILLID in(" + condition.ids + ");";

                // Two statements run in one round trip, so the DataSet holds two tables. Tables[0]
                // holds the count of active write-off records, and Tables[1] is a snapshot of the
                // waybill extension rows. That snapshot must be read now, because the batch below
                // deletes those rows, and it is what the success log records.
                System.Data.DataSet queryDs= SqlHelper.Query(queryPayment);

                // COUNT always returns one row, so Rows[0][0] exists even when no write-off
                // matches, and it gives 0 in that case.
                int paymentCount = Transformation.ToInt(queryDs.Tables[0].Rows[0][0]);
                if (paymentCount>0)
                {
                    hrm.msg = string.Format("取消的运单中有已付款数据，请先归还该客户的金额呢？");
                    hrm.code = HttpResponseCode.Fail;
                    return Json(hrm);
                }

                string sqla = "update T_SAL_WAYBILL set FSTATUS='已取消',FMODIFIERID="+ us.UserId + ",FMODIFYDATE=GETDATE() where fid in("+ condition.ids + ");";

                //修改领取状态
                sqla += "update T_SAL_DELIVERYEXPRESS set FISORDER='' where FID in(select FEXPRESSID from T_SAL_WAYBILL_E where FWAYBILLID in(" + condition.ids + "));";

                sqla += "delete from T_SAL_WAYBILL_E where FWAYBILLID in(" + condition.ids + ");";
                sqla += "delete from T_SAL_WAYBILL_FEE where FWAYBILLID in(" + condition.ids + ");";

                // All four statements go in a single ExecuteSQL call, and success is judged only
                // by the value it returns being positive.
                int result = SqlHelper.ExecuteSQL(sqla);
                if (result > 0)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "取消成功！";

                    // The snapshot taken before deletion is serialized into the log contents. The
                    // log therefore shows what the extension rows held before cancellation.
                    System.Data.DataTable dataTable = queryDs.Tables[1];
                    string contents= Transformation.ToJson1(dataTable);

                    CommonDALHelper.WriteOperateLog(new OperationLogModel()
                    {
                        UserId = us.UserId,
                        BillId = 0,
                        TableName = DBTableName.WAYBILL,
                        OperateDate = DateTime.Now.ToString(),
                        OperateType = "取消运单",
                        Contents = "运单取消成功："+ contents,
                        JsonData = ""
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a null Token or ids field that fails during parsing or
                // the Replace call, ends up here. Its message is returned to the caller and the
                // full exception detail is logged.
                hrm.msg = string.Format("取消运单：{0}！", ex.Message);
                CommonController.WriteErroLog(us, "取消运单", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 运单拆单操作
        /// </summary>
        /// <param name="wayBillModel">运单信息</param>
        /// <returns>更新的结果</returns>
        public IHttpActionResult SplitWayBill(WayBillModel wayBillModel)
        {
            // Splitting needs a valid internal or external session. The session's company is then
            // taken from the request URL before the DAL call.
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;

            UserSession us = new UserSession();
            try
            {
                //判断是否是子账户
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref us) && !CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, ref us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // The request URL is lowercased before lookup, so the company resolution does not
                // depend on the letter case of the host or path.
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
             
                bool result = WayBillDALHelper.SplitWayBill(us, wayBillModel);
                // Success depends on the model's Id being positive after
                // WayBillDALHelper.SplitWayBill has run. The same model, as the DAL left it, is
                // returned as data.
                if (wayBillModel.Id > 0L)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "拆单成功！";
                    hrm.data= wayBillModel;
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("拆单失败：{0}！", ex.Message);
                // The waybill id is logged with the error. If wayBillModel itself was null,
                // evaluating that id raises a second exception that leaves this handler.
                CommonController.WriteErroLog(us, "拆单", wayBillModel.Id.ToString(), false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }



        /// <summary>
        /// 恢复拆单的运单信息
        /// </summary>
        public IHttpActionResult RestoreSplitWayBill(WayBillModel wayBillModel)
        {
            // Restore follows the same shape as split. Here the DAL's boolean return decides
            // success, and the submitted model is echoed back as data.
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;

            UserSession us = new UserSession();
            try
            {
                //判断是否是子账户
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref us) && !CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, ref us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                bool result = WayBillDALHelper.RestoreSplitWayBill(us, wayBillModel);
                if (result)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "运单拆单恢复成功！";
                    hrm.data = wayBillModel;
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("运单拆单恢复失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, "运单拆单恢复", wayBillModel.Id.ToString(), false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }



        /// <summary>
        /// 运单收货
        /// </summary>
        /// <param name="wayBillModel">收货的运单信息</param>
        public IHttpActionResult WayBillWarehousing(WayBillModel wayBillModel)
        {
            // Receiving replaces wayBillModel with the object the DAL returns. The Id check and
            // the returned data therefore reflect the DAL's result, not the request body.
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //判断是否是子账户
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref us) && !CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, ref us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // The company name must be set on the session before WayBillWarehousing runs,
                // because the session is passed into that call.
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                wayBillModel = WayBillDALHelper.WayBillWarehousing(us, wayBillModel);
                if (wayBillModel.Id > 0)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "收货成功！";
                    hrm.data = wayBillModel;
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("收货失败：{0}！", ex.Message);
                // Errors are logged under the shipping-marks error type, the same type several
                // other endpoints here use.
                CommonController.WriteErroLog(us, ErrorLogType.AddShippingMarks, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }


        /// <summary>
        /// 修改运单的备注信息
        /// </summary>
        /// <param name="wayBillModel">运单备注信息</param>
        [HttpPost]
        public IHttpActionResult updateWayBillForRemarks(WayBillModel wayBillModel)
        {
            // The DAL returns a count. A positive count is success, and zero means the waybill has
            // already been fully picked and its channel can no longer change. A negative value
            // leaves the code at Fail with an empty message.
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //判断是否是子账户
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref us) && !CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, ref us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // Only the model is passed on; the resolved session serves here as a gate and is
                // not used in the update.
                int result = WayBillDALHelper.updateWayBillForRemarks(wayBillModel);
                if(result > 0)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "修改成功！";
                }
                else if(result == 0) {
                    hrm.code = HttpResponseCode.Fail;
                    hrm.msg = "该运单已捡完货，不可修改渠道。";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("追加失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddShippingMarks, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }


        /// <summary>
        /// 解绑积分
        /// </summary>
        [HttpPost]
        public void UnbindIntegral(WayBillModel wayBillModel)
        {
            // The endpoint returns nothing. A failed token check and a finished update look the
            // same to the caller, and hrm is never sent.
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            //判断是否是子账户
            if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref us) && !CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, ref us))
            {
                return;
            }
            // Three statements are batched. The first deletes this customer's frozen points
            // records for the waybill, and the second detaches the customer's coupons from it. The
            // third clears coupon and points amounts on the fee row and sets the actual payment
            // back to the full total; for example, a total of 100 with a 10 coupon goes from 90
            // back to 100.
            string sqlaa = "delete from T_BD_POINTSRECORD where FWAYBILLID="+ wayBillModel.Id + " and FCUSTOMERID="+ us.UserId + " and FTYPE='冻结';";

            sqlaa += " update T_BD_CUSTOMER_COUPON set FWAYBILLID=0 where FWAYBILLID=" + wayBillModel.Id + " and FCUSTOMERID=" + us.UserId + ";";



            sqlaa += " update T_SAL_WAYBILL_FEE set FCOUPON=0,FPOINTSAMOUNT=0,FACTUALPAYMENT=FTOTALAMOUNT where FWAYBILLID=" + wayBillModel.Id + ";";

            int result = SqlHelper.ExecuteSQL(sqlaa);
        }


        /// <summary>
        /// 批量计算运费
        /// </summary>
        /// <param name="wayBillModelList">受检运单信息</param>
        /// <returns>计费的结果</returns>
        [HttpPost]
        public IHttpActionResult BacthCalFreight(List<WayBillModel> wayBillModelList)
        {
            // The whole batch is authorised with the first element's token and only through the
            // internal session check. An empty or null list throws on wayBillModelList[0], and the
            // catch below reports it.
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //判断是否是子账户
                if (!CommonFunctionHelper.ValidSession(wayBillModelList[0].Token, ref us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // The login company is initialised from the request URI before any per-item
                // calculation reads it.
                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                // The default order channel is 3. It becomes 2 when the lowercased URL contains
                // the fragment tested on the next line, and that channel is passed to every
                // CalFreight call in the loop.
                int defaultOrderChannel = 3;
                if (ControllerContext.Request.RequestUri.ToString().ToLower().Contains("ly.zq-zn"))
                    defaultOrderChannel = 2;
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                foreach (WayBillModel wayBillModel in wayBillModelList)
                {
                    // Each waybill is priced on its own. The calculated fee model supplies the
                    // shipping method, calculation formula and chargeable volume copied onto the
                    // waybill below.
                    WayBillFeeModel wayBillFeeModel = WayBillDALHelper.CalFreight(wayBillModel, defaultOrderChannel, us);
                              
                    if (wayBillFeeModel != null && (wayBillFeeModel.ShippingMethodId != null) && wayBillFeeModel.ShippingMethodId != null)
                    {
                        wayBillModel.ShippingMethodId = wayBillFeeModel.ShippingMethodId;
                    }
                    decimal managementFeeValue;
                    managementFeeValue = 0;

                    // Cost freight on the fee model is forced to zero for every item.
                    wayBillFeeModel.CostFreight=managementFeeValue;
                    wayBillModel.CalculationFormula = wayBillFeeModel.CalculationFormula;
                    wayBillModel.ActualDeclaredValue = wayBillModel.ActualDeclaredValue;
                    wayBillModel.ActualPayment = wayBillModel.ActualPayment;
                    wayBillModel.BillRemarks = wayBillModel.BillRemarks;
                    wayBillModel.ChargeVolume = wayBillFeeModel.ChargeVolume;
                    wayBillModel.CostFreight = wayBillModel.CostFreight;
                    wayBillModel.Coupon = wayBillModel.Coupon;
                    wayBillModel.CustomsClearanceFee = wayBillModel.CustomsClearanceFee;
                    wayBillModel.DeliveryCharge = wayBillModel.DeliveryCharge;
                    wayBillModel.DeliveryCompanyId = wayBillModel.DeliveryCompanyId;
                    wayBillModel.ExtrasAmount = wayBillModel.ExtrasAmount;
                    wayBillModel.FeeId = wayBillModel.FeeId;
                    // Every waybill in the batch takes the form number of the first element. The
                    // order type is also fixed to the same literal for all of them.
                    wayBillModel.FormNO = wayBillModelList[0].FormNO;
                    wayBillModel.FumigationCost = wayBillModel.FumigationCost;
                    wayBillModel.Id = wayBillModel.Id;
                    wayBillModel.InsuranceCost = wayBillModel.InsuranceCost;
                    wayBillModel.Marks = wayBillModel.Marks;
                    wayBillModel.Number = wayBillModel.Number;
                    wayBillModel.OrderType = "一件直发";
                    wayBillModel.PackingCharge = wayBillModel.PackingCharge;
                    wayBillModel.PreferentialAmount = wayBillModel.PreferentialAmount;
                    wayBillModel.QTY = wayBillModel.QTY;
                    wayBillModel.Remarks = wayBillModel.Remarks;
                    wayBillModel.SpecialOperationFee = wayBillModel.SpecialOperationFee;
                    wayBillModel.Tax = wayBillModel.Tax;

                    // A positive unit price on the request overrides the calculated freight. The
                    // total becomes unit price times chargeable volume, rounded to 2 places with
                    // Math.Round's default to-even rule. For example, 12.5 × 3.337 = 41.7125
                    // becomes 41.71, and 2.125 becomes 2.12. The result is used as both the total
                    // amount and the freight.
                    if (wayBillModel.UnitPrice > 0)
                    {
                        var total = Math.Round(Transformation.ToDecimal(wayBillModel.UnitPrice * wayBillFeeModel.ChargeVolume), 2);
                        wayBillModel.TotalAmount = total; wayBillModel.Freight = total; wayBillModel.UnitPrice = wayBillModel.UnitPrice;
                    }
                    else
                    {
                        // With no positive unit price, the freight and unit price come from the
                        // calculation, and the total equals that freight.
                        wayBillModel.Freight = wayBillFeeModel.Freight;
                        wayBillModel.UnitPrice = wayBillFeeModel.UnitPrice;
                        wayBillModel.TotalAmount = wayBillFeeModel.Freight;
                    }


                    wayBillModel.Volume = wayBillModel.Volume;
                    wayBillModel.Weight = wayBillModel.Weight;
                    // For one specific company name, a freight of zero or less stops the batch
                    // with an exception. Items earlier in the list have already gone through
                    // SetWayBillExpenses, while this item and later ones have not.
                    if (us.LoginCompany == "蓝翼" && wayBillModel.Freight <= 0)
                    {
                        throw new Exception("运费不能为0！");
                    }
                    // Fees are written item by item inside the loop, not once after the whole
                    // batch has been checked.
                    WayBillDALHelper.SetWayBillExpenses(wayBillModel, us);
                }

                // Success carries an empty string as data. The per-item results live only in the
                // objects saved through SetWayBillExpenses.
                hrm.code = HttpResponseCode.Success;
                hrm.data = "";
            }
            catch (Exception ex)
            {
                hrm.msg = ex.Message;
                // The request list is logged with the Token property removed, so session tokens do
                // not appear in the log text.
                logger.Error(string.Format("费用计算失败：{0},参数：{1}", ex.Message, SerializeWithoutToken(wayBillModelList)));
                CommonController.WriteErroLog(us, OperationLogType.SetFee, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 序列化运单列表（不含登录令牌）
        /// </summary>
        private static string SerializeWithoutToken(List<WayBillModel> wayBillModelList)
        {
            // A null list gives the literal text "null" instead of throwing, which keeps the catch
            // block's logging working when binding produced no list.
            if (wayBillModelList == null)
                return "null";
            // Converting to a JArray lets the "Token" property be removed by name from each
            // element without changing the WayBillModel objects. Elements that are not JSON
            // objects are skipped by OfType. The output is compact JSON with no indentation.
            JArray array = JArray.FromObject(wayBillModelList);
            foreach (JObject item in array.OfType<JObject>())
            {
                item.Remove("Token");
            }
            return array.ToString(Formatting.None);
        }

        /// <summary>
        /// 管易下单
        /// </summary>
        [HttpPost]
        public IHttpActionResult bacthDownOrder_603(WayBillModel wayBillModel)
        {
            // The company, customer and creator ids are taken from the session and override
            // whatever the request sent before the order is placed.
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //判断是否是子账户
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref us) && !CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, ref us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                wayBillModel.CompanyId = us.Company;
                wayBillModel.CustomerId = us.UserId;
                wayBillModel.CreaterId = us.UserId;
                int result = 0;               
                // Only -99 from the DAL is treated as a failure. Any other value, including 0 or
                // other negatives, is reported as a successful order.
                result = WayBillDALHelper.bacthDownOrder(wayBillModel, us);
                if (result == -99)
                {
                    hrm.code = HttpResponseCode.Fail;
                    hrm.msg = "下单异常！";
                }
                else
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "下单成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("下单失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddShippingMarks, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 分销预报下单
        /// </summary>
        [HttpPost]
        public IHttpActionResult OneForDistribution(WayBillModel wayBillModel)
        {
            // The ownership fields are stamped from the session, as in the order endpoint above,
            // before the forecast order is sent to the DAL.
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //判断是否是子账户
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref us) && !CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, ref us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                wayBillModel.CompanyId = us.Company;
                wayBillModel.CustomerId = us.UserId;
                wayBillModel.CreaterId = us.UserId;
                // The DAL signals -1 for a duplicate forecast and -99 for a general failure. Every
                // other value counts as success.
                int result = WayBillDALHelper.OneForDistribution(wayBillModel, us);
                if (result == -1)
                {
                    hrm.code = HttpResponseCode.Fail;
                    hrm.msg = "请勿重复预报！";
                }
                else if (result == -99)
                {
                    hrm.code = HttpResponseCode.Fail;
                    hrm.msg = "下单失败，请联系客服！";
                }
                else
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "下单成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("下单失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddShippingMarks, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }
        /// <summary>
        /// 新增唛头
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddMarks(ShippingMarksModel shippingMarksModel)
        {
            // An internal session records the user as creator. A token valid only as an external
            // session records creator id 1 instead, and a token that fails both checks is
            // rejected.
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //判断是否是子账户
                if (!CommonFunctionHelper.ValidSession(shippingMarksModel.Token, ref us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(shippingMarksModel.Token, ref us))
                    {
                        hrm.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(hrm);
                    }
                    shippingMarksModel.CreaterId = 1;
                }
                else
                {
                    shippingMarksModel.CreaterId = us.UserId;
                }
                // Ticket is filled with the company name resolved from the request URL, not with
                // anything supplied by the client.
                shippingMarksModel.Ticket = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool result = WayBillDALHelper.AddMarks(shippingMarksModel, us);
                if (result)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "新增唛头成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("新增唛头失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddShippingMarks, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }
        /// <summary>
        /// 删除运单唛头信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteShippingMarks(ShippingMarksModel marksModel)
        {
            // Deleting accepts only internal sessions. The DAL's boolean is returned as data in
            // both branches, and msg stays empty unless an exception occurs.
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //判断是否是子账户
                if (!CommonFunctionHelper.ValidSession(marksModel.Token, ref us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool result = WayBillDALHelper.DeleteShippingMarks(marksModel,us);
                if (result)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.data = result;
                }
                else
                {
                    hrm.code = HttpResponseCode.Fail;
                    hrm.data = result;
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("删除唛头失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryShippingMarks, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }
        /// <summary>
        /// 查询唛头
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryMarks(MarksModel marksModel)
        {
            // Querying accepts only internal sessions. When no exception occurs the code is always
            // Success, and whatever the DAL returns, including null, becomes the data.
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //判断是否是子账户
                if (!CommonFunctionHelper.ValidSession(marksModel.Token, ref us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                MarksModel result= WayBillDALHelper.QueryMarks(us,marksModel);
                hrm.code = HttpResponseCode.Success;
                hrm.data = result;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询唛头信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryShippingMarks, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 添加运单唛头信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddShippingMarks(ShippingMarksModel shippingMarksModel)
        {
            // The creator is chosen the same way as in AddMarks. Unlike AddMarks, the DAL call
            // here receives only the model and not the session.
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //判断是否是子账户
                if (!CommonFunctionHelper.ValidSession(shippingMarksModel.Token, ref us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(shippingMarksModel.Token, ref us))
                    {
                        hrm.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(hrm);
                    }
                    shippingMarksModel.CreaterId = 1;
                }
                else
                {
                    shippingMarksModel.CreaterId = us.UserId;
                }
                shippingMarksModel.Ticket = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // Only a true result sets Success; false leaves the code at Fail with an empty
                // message.
                bool result = WayBillDALHelper.AddShippingMarks(shippingMarksModel);
                if (result)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "新增唛头成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("新增唛头失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddShippingMarks, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }
    }
}
