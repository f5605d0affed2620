/*
 * Provides the waybill billing endpoints as POST actions on part of WayBillController: exporting a
 * billing statement to Excel, splitting a waybill, calculating freight and cost, and setting or
 * resetting customer and cost expenses. Every action follows the same flow. It starts with a
 * failing response, validates the request token into a UserSession, resolves LoginCompany from the
 * request URI, calls a DAL or Excel helper, and marks success only on a true or non-null result.
 * Exceptions become the response message and an error-log entry. Session validation must come
 * first, and LoginCompany must be set before the company-specific branching and helper calls that
 * receive userInfo.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Http;
using log4net;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using Swashbuckle.Swagger.Annotations;
using Newtonsoft.Json;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    ///  运单接口
    /// </summary>
    public partial class WayBillController : ApiController
    {
        #region 导出运单账单

        /// <summary>
        /// 导出账务明细表
        /// </summary>
        /// <param name="v_WayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExportAccountStatementDetails(V_WayBillModel v_WayBillModel)
        {
            #region 1.参数验证

            // The response is created up front so that every early return, false helper result or
            // caught exception reports failure unless a later step sets Success.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            //获取当前登录用户信息
            UserSession userInfo = new UserSession();

            // This is the only action here that falls back to ExternalValidSession when
            // ValidSession rejects the token; the other actions accept only ValidSession.
            try
            {
                //验证用户Session
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out userInfo)
                    && !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, out userInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");

                    return Json(response);
                }

                //当前公司
                userInfo.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                // LoginCompany comes from the lower-cased request URI, and the template and
                // exporter branches below all switch on it, so it must be set before them.
                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);

                #endregion 1.参数验证

                #region 2.导出账单明细表

                //验证数据合法性
                if (v_WayBillModel.Id == null || v_WayBillModel.Id <= 0)
                {
                    // A null or non-positive Id is rejected before any file or database work,
                    // because Id.Value is read unguarded by every query below.
                    response.msg = string.Format("运单号不可为空！");

                    return Json(response);
                }


                //获取保存路径
                string filePath = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath);
                //导出路径
                string dAccountStatementPath = string.Format(@"{0}\{1}", filePath, ExportFilePath.ExportPath);
                //使用的导出模板
                string dAccountStatementTemplate = string.Format(@"{0}\{1}", filePath, ExportFilePath.dAccountStatementTemplate);

                //删除导出历史记录
                FileHelper.DeleteSpecialDirectoryData(dAccountStatementPath, 5);

                //处理运单号中出现的特殊字符
                var marks = ExcelHeper.RemoveSpecialCharacter(v_WayBillModel.Marks, "-");
                // The file name always has a '-' between the cleaned Marks and the waybill Number.
                // Marks "ABC" and Number "W001" give "ABC-W001_yyyyMMddHHmmss.xlsx". An empty
                // Marks yields '\0' from LastOrDefault, so the name then starts with "-".
                if (marks.LastOrDefault() != '-')
                {
                    marks += "-";
                }

                //执行excel导出
                var accountStatementName = string.Concat(marks,
                                                         v_WayBillModel.Number,
                                                         "_",
                                                         string.Format("{0}.xlsx", DateTime.Now.ToString("yyyyMMddHHmmss")));

                //客户
                CustomerModel customerModel = new CustomerModel();
                // This check runs after the export directory cleanup above, so the cleanup happens
                // even for requests rejected here.
                if (string.IsNullOrEmpty(v_WayBillModel.CustomerId))
                {
                    response.msg = string.Format("客户不能为空！");

                    return Json(response);
                }
                // A CustomerId that is not numeric makes Convert.ToInt32 throw, and the outer
                // catch then reports the exception message as the failure.
                customerModel.Id = Convert.ToInt32(v_WayBillModel.CustomerId);
                List<V_CustomerModel> list = CustomerDALHelper.QueryCustomer(customerModel);
                // The request's own Address is saved as the waybill address before Address is
                // overwritten with the customer's address, so the exporter receives both.
                v_WayBillModel.WaybillAdress = v_WayBillModel.Address;
                // Only the first matching customer row is used to fill address, phone and
                // consignee; with no match the request's values stay in place.
                if (list != null && list.Count > 0)
                {
                    v_WayBillModel.Address = list[0].Address;
                    v_WayBillModel.Tel = list[0].Tel;
                    v_WayBillModel.Consignees = list[0].Consignees;
                }

                //收件公司
                var receveCompany = " select FRECEVECOMPANY  from T_SAL_WAYBILL where fid=@WayBillId";
                // The receiving company is read straight from the waybill table, and only the
                // first row is used.
                var ds0 = SqlHelper.Query(receveCompany, new SqlParameter("@WayBillId", v_WayBillModel.Id.Value));
                var table0 = ds0.Tables.Count > 0 ? ds0.Tables[0] : new DataTable();
                if (table0.Rows.Count > 0)
                {
                    v_WayBillModel.ReceveCompany = table0.Rows[0]["FRECEVECOMPANY"].ToString();
                }

                //取支付日期
                var ss0 = " select FPAYMENTDATE  from T_SAL_WAYBILL_FEE where FWAYBILLID=@WayBillId";
                // The payment date is taken from the first fee row of the waybill, and it stays
                // unchanged when the waybill has no fee rows.
                var dsr = SqlHelper.Query(ss0, new SqlParameter("@WayBillId", v_WayBillModel.Id.Value));
                var table1 = ds0.Tables.Count > 0 ? dsr.Tables[0] : new DataTable();
                if (table1.Rows.Count > 0)
                {
                    v_WayBillModel.PaymentDate = table1.Rows[0]["FPAYMENTDATE"].ToString();
                }
                
                // The combined remark text is built from the already-enriched model, so it has to
                // run after the customer and waybill lookups above.
                var remark = WayBillDALHelper.assembleCustRemarkToWayBillProfit(v_WayBillModel);
                v_WayBillModel.Remarks = remark;                

                #region 福建客户特殊处理
                // For one specific login company and customer short name, the default template
                // path is swapped for an alternative one. The swap only matters if the final else
                // branch then uses dAccountStatementTemplate unchanged.
                if (userInfo.LoginCompany == "oblaria")
                {
                    if (!string.IsNullOrWhiteSpace(list[0].ShortCompanyName) && list[0].ShortCompanyName == "velrerex")
                    {
                        //使用的导出模板
                        dAccountStatementTemplate = string.Format(@"{0}\{1}", filePath, ExportFilePath.dAccountStatementTemplate_fs);
                    }
                }
                #endregion
                // Each of the four branches below assigns result. Which exporter runs, and which
                // template it gets, depends solely on LoginCompany.
                bool result;
                // These companies always use the dedicated template and exporter, and they receive
                // the first customer row alongside the waybill.
                if (userInfo.LoginCompany == "melbenia" || userInfo.LoginCompany == "taltefen" || userInfo.LoginCompany == "syterex")//顺意达公司也用扬城的账单模板
                {
                    dAccountStatementTemplate = string.Format(@"{0}\{1}", filePath, ExportFilePath.dAccountStatementTemplate_yc);
                    //执行excel导出
                    result = ExcelHeper.ExportAccountStatementDetails_YC(userInfo,
                                                               dAccountStatementTemplate,
                                                               string.Format(@"{0}\{1}", dAccountStatementPath, accountStatementName),
                                                               v_WayBillModel,
                                                               list[0]);
                }
                else if (userInfo.LoginCompany == "gartemex" || userInfo.LoginCompany == "lorrevik")
                {
                    // Start and estimated-arrival dates are normalized to "yyyy-MM-dd HH:mm:ss"
                    // via ToDate before export. Blank values are left as they are.
                    if (!string.IsNullOrWhiteSpace(v_WayBillModel.StartDate))
                    {
                        v_WayBillModel.StartDate = v_WayBillModel.StartDate.ToDate().ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    if (!string.IsNullOrWhiteSpace(v_WayBillModel.EstimatedArrivalDate))
                    {
                        v_WayBillModel.EstimatedArrivalDate = v_WayBillModel.EstimatedArrivalDate.ToDate().ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    if (list != null && list.Count > 0)
                    {
                        v_WayBillModel.CompanyName = list[0].CorporateName;//客户公司名称
                    }

                    BankAccountModel bankAccountModel1 = new BankAccountModel();
                    bankAccountModel1.Ids = v_WayBillModel.BankAccountIds;
                    // The bank accounts listed in BankAccountIds are loaded here so that the
                    // exporter can print them on the statement.
                    List<BankAccountModel> BankAccounttBodyModelList = ReceiptDALHelper.QueryBankAccount(bankAccountModel1, userInfo);

                    // Returns the waybill's own storage date plus the latest non-null storage date
                    // among the express records linked through T_SAL_WAYBILL_E. The subquery sorts
                    // descending with nulls last and keeps one row.
                    var sql = "select  a.FSTORAGEDATE,(select  de.FSTORAGEDATE from T_SAL_DELIVERYEXPRESS de left join T_SAL_WAYBILL_E we on we.FEXPRESSID=de.FID where we.FWAYBILLID=a.FID order by de.FSTORAGEDATE desc nulls last limit 1) Ex_STORAGEDATE from T_SAL_WAYBILL  a where FID=@WayBillId";

                    var dt = SqlHelper.Query(sql, new SqlParameter("@WayBillId", v_WayBillModel.Id.Value)).Tables[0];
                    if (dt.Rows.Count > 0)
                    {
                        var row = dt.Rows[0];
                        // The express storage date wins whenever the subquery produced one.
                        // Otherwise the waybill's own FSTORAGEDATE is used, so a waybill with no
                        // linked express falls back to its own date.
                        if (row["Ex_STORAGEDATE"] != null && row["Ex_STORAGEDATE"] != DBNull.Value)
                        {
                            //入库时间 优先取快递入库时间
                            v_WayBillModel.StorageDate = row["Ex_STORAGEDATE"].ToString();
                        }
                        else {
                            v_WayBillModel.StorageDate = row["FSTORAGEDATE"].ToString();
                        }                        
                    }

                    // A single-cabinet waybill gets its own template and exporter. Otherwise the
                    // default template is used, and the model is wrapped in a one-element list for
                    // the list-based exporter.
                    if (v_WayBillModel.IsSingleCabinet == "是")
                    {
                        //使用的导出模板
                        dAccountStatementTemplate = string.Format(@"{0}\{1}", filePath, ExportFilePath.dAccountStatementTemplate_ZTZG);

                        //执行excel导出
                        result = ExcelHeper.ExportAccountStatementDetails_ZTZG(userInfo,
                                                                   dAccountStatementTemplate,
                                                                   string.Format(@"{0}\{1}", dAccountStatementPath, accountStatementName),
                                                                   v_WayBillModel,
                                                                   list[0],
                                                                   BankAccounttBodyModelList);
                    }
                    else
                    {
                        //使用的导出模板
                        dAccountStatementTemplate = string.Format(@"{0}\{1}", filePath, ExportFilePath.dAccountStatementTemplate);

                        //执行excel导出
                        result = ExcelHeper.ExportAccountStatementDetails_ZT(userInfo,
                                                                   dAccountStatementTemplate,
                                                                   string.Format(@"{0}\{1}", dAccountStatementPath, accountStatementName),
                                                                   new List<V_WayBillModel>() { v_WayBillModel },
                                                                   list[0],
                                                                   BankAccounttBodyModelList);
                    }
                }
                else if (userInfo.LoginCompany == "norrevo")
                {
                    // This branch passes dAccountStatementTemplate as it stands, which is the
                    // default template unless the override above changed it.
                    result = ExcelHeper.ExportAccountStatementDetails_hxl(userInfo,
                                                               dAccountStatementTemplate,
                                                               string.Format(@"{0}\{1}", dAccountStatementPath, accountStatementName),
                                                               v_WayBillModel);
                }
                else
                {
                    //执行excel导出
                    result = ExcelHeper.ExportAccountStatementDetails(userInfo,
                                                               dAccountStatementTemplate,
                                                               string.Format(@"{0}\{1}", dAccountStatementPath, accountStatementName),
                                                               v_WayBillModel);
                }

                //导出成功后，批量修改运单为已导出账务明细表状态
                List<long> ids = new List<long>();
                // The waybill is marked as having its statement exported only after a successful
                // export. The single-id list matches the batch signature of
                // ExportAccountStatementState.
                ids.Add(Convert.ToInt32(v_WayBillModel.Id));

                // When the exporter returns false, the response stays Fail with an empty message
                // and the waybill's export state is left untouched.
                if (result)
                {
                    if (ids.Count > 0)
                        WayBillDALHelper.ExportAccountStatementState(ids);

                    response.code = HttpResponseCode.Success;
                    // On success the message carries the generated file name rather than a text,
                    // so the caller can locate the file in the export directory.
                    response.msg = accountStatementName;
                }
                #endregion
            }
            catch (Exception ex)
            {
                // The exception text becomes the response message. It is written both to log4net
                // and to the error log under ErrorLogType.ModifyExpress.
                response.msg = string.Format("{0}！", ex.Message);

                logger.Error("ExportAccountStatementDetails Error ", ex);
                //记录错误日志
                CommonController.WriteErroLog(userInfo, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        #endregion

        #region 运单拆分
        /// <summary>
        /// 运单拆分
        /// </summary>
        /// <param name="v_WayBillModel">运单Model</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult SplitAirWaybill(V_WayBillModel v_WayBillModel)
        {
            #region 1.参数验证

            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            //获取当前登录用户信息
            UserSession userInfo = new UserSession();
            WayBillModel wayBillModel = new WayBillModel();

            try
            {
                //验证用户Session
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out userInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");

                    return Json(response);
                }
                // These two counters track attempted and successful splits separately, because a
                // failed split does not stop the loop.
                int isSplitMergeCount = 0;//拆单成功次数
                int isSplitMergeInitCount = 0;//拆单次数初始值                
                userInfo.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());//当前公司
                // SplitWaybill is called SplitTimes - 1 times on the same model, so SplitTimes = 3
                // makes two calls. With SplitTimes = 1 no call is made at all.
                while (isSplitMergeInitCount < v_WayBillModel.SplitTimes - 1)
                {
                    bool isSplitMerge = WayBillDALHelper.SplitWaybill(v_WayBillModel, userInfo);//拆单成功标志
                    if (isSplitMerge)
                    {
                        isSplitMergeCount++;
                    }
                    isSplitMergeInitCount++;
                }

                // Success requires every attempted split to succeed. With SplitTimes = 3, two
                // successes out of two attempts pass, while one success leaves the response at
                // Fail with no message. With SplitTimes = 1 the count check is 0 == 0, so the
                // response reports success.
                if (isSplitMergeCount == v_WayBillModel.SplitTimes - 1)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = string.Format("订单{0}拆分成功！", v_WayBillModel.Number);
                }


            }
            catch (Exception ex)
            {
                response.msg = string.Format("{0}", ex.Message);

                //记录错误日志
                CommonController.WriteErroLog(userInfo, ErrorLogType.AddWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
            #endregion
        }
        #endregion

        #region 运费计算

        /// <summary>
        /// 运费计算
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CalFreight(WayBillModel wayBillModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            //获取当前登录用户信息
            UserSession userInfo = new UserSession();

            try
            {
                //验证用户Session
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out userInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");

                    return Json(response);
                }

                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);

                // The company id starts at 3 and is set to 2 either when the request URI contains
                // the given host fragment or when LoginCompany is one of the two listed values. It
                // is then passed to WayBillDALHelper.CalFreight.
                var companyId = 3;
                if (base.ControllerContext.Request.RequestUri.ToString().ToLower().Contains("ly.zq-zn"))
                {
                    companyId = 2;
                }

                userInfo.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                if (userInfo.LoginCompany == "gartemex" || userInfo.LoginCompany == "lorrevik")
                {
                    companyId = 2;
                }

                userInfo.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                var wayBillFeeMode = WayBillDALHelper.CalFreight(wayBillModel, companyId, userInfo);

                // The shipping method chosen by the freight calculation is copied back onto the
                // request model, so the CalCost call below works with the same method.
                if (wayBillFeeMode != null && wayBillFeeMode.ShippingMethodId != null)
                {
                    wayBillModel.ShippingMethodId = wayBillFeeMode.ShippingMethodId;
                }

                // For this company, and only for a saved waybill with a positive Id, the
                // extra-long fee on the result is replaced by the per-piece sum from
                // GetQuasadexExtraLongFee.
                if (userInfo.LoginCompany == "Quasadex" && wayBillFeeMode != null && wayBillModel.Id.HasValue && wayBillModel.Id.Value > 0)
                {
                    wayBillFeeMode.EXTRALONGFEE = GetQuasadexExtraLongFee(wayBillModel.Id.Value);
                }

                //艺达计算会员折扣费
                if (userInfo.LoginCompany == "tormelix")
                {
                    // The customer's membership discount is applied only for this company. A
                    // stored discount of 0 becomes 100, any other non-null value is used as is,
                    // and a null value leaves the calculated field untouched.
                    var memberMode = UserDALHelper.QueryMembership(wayBillModel.CustomerId.GetValueOrDefault());
                    if (memberMode.MemberDiscount != null)
                        wayBillFeeMode.MembershipDiscount = memberMode.MemberDiscount == 0 ? 100 : memberMode.MemberDiscount;
                }
                else
                {
                    // Every other company gets a fixed MembershipDiscount of 100.
                    wayBillFeeMode.MembershipDiscount = 100;
                }

                //计算总成本
                decimal costFreight = 0;
                // Any failure in the cost calculation is swallowed and leaves CostFreight at 0, so
                // the freight result is still returned.
                try
                {
                    costFreight = WayBillDALHelper.CalCost(wayBillModel, userInfo);
                }
                catch { }

                wayBillFeeMode.CostFreight = costFreight;

                // Success, with the fee model as data, is reported only when the freight
                // calculation produced a model.
                if (wayBillFeeMode != null)
                {
                    response.code = HttpResponseCode.Success;

                    response.data = wayBillFeeMode;
                }
            }
            catch (Exception ex)
            {
                response.msg = ex.Message;

                // The failing request is serialized into the log line along with the message, so
                // the exact input can be replayed.
                logger.Error(String.Format("费用计算失败：{0},参数：{1}", ex.Message, wayBillModel.JsonToString()));

                //记录错误日志
                CommonController.WriteErroLog(userInfo, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        /// <summary>
        /// Sums an extra-long charge over all volume rows of the waybill. The first result set
        /// holds the fee bands of type 超长 that match the waybill's shipping channel and port. The
        /// second holds the waybill's volume rows.
        /// </summary>
        private decimal GetQuasadexExtraLongFee(long wayBillId)
        {
            var ds = SqlHelper.Query(@"
                SELECT ExtraLongFee.FID,
                       ExtraLongFee.FSTARTLENGTH,
                       ExtraLongFee.FENDLENGTH,
                       ExtraLongFee.FCOST
                FROM T_SAL_WAYBILL WayBill
                INNER JOIN T_BD_EXTRALONGFEES ExtraLongFee
                        ON ExtraLongFee.FCHANNELID = WayBill.FSHIPPINGCHANNELID
                       AND ExtraLongFee.FCOUNTRYID = WayBill.FPortId
                       AND ExtraLongFee.FTYPE = N'超长'
                WHERE WayBill.FID = @WayBillId
                ORDER BY ExtraLongFee.FSTARTLENGTH DESC, ExtraLongFee.FID DESC;

                SELECT VolumeInfo.FID,
                       VolumeInfo.FLENGTH,
                       VolumeInfo.FWIDTH,
                       VolumeInfo.FHEIGHT
                FROM T_SAL_WAYBILL_V VolumeInfo
                WHERE VolumeInfo.FWAYBILLID = @WayBillId
                ORDER BY VolumeInfo.FID;",
                new SqlParameter("@WayBillId", wayBillId));

            // If the batch returns fewer than two tables, no charge can be computed and the method
            // yields 0.
            if (ds.Tables.Count < 2)
            {
                return 0M;
            }

            var feeTable = ds.Tables[0];
            var volumeTable = ds.Tables[1];
            decimal totalExtraLongFee = 0M;

            // Each volume row is priced on its own, and the results are added up. A waybill
            // without volume rows therefore yields 0.
            foreach (DataRow volumeRow in volumeTable.Rows)
            {
                decimal length = volumeRow["FLENGTH"].ToDecimal();
                decimal width = volumeRow["FWIDTH"].ToDecimal();
                decimal height = volumeRow["FHEIGHT"].ToDecimal();
                // Only the longest of length, width and height decides the band.
                decimal longestSide = Math.Max(length, Math.Max(width, height));

                // A band matches when FSTARTLENGTH <= longest < FENDLENGTH; the lower bound is
                // inclusive and the upper bound exclusive. If bands overlap, the one with the
                // highest start wins, then the highest FID. Example: a 120×40×30 piece with bands
                // [0,100) and [100,150) matches [100,150) and adds that band's FCOST.
                var matchedFee = feeTable.AsEnumerable()
                    .Where(feeRow => feeRow["FSTARTLENGTH"].ToDecimal() <= longestSide
                                     && longestSide < feeRow["FENDLENGTH"].ToDecimal())
                    .OrderByDescending(feeRow => feeRow["FSTARTLENGTH"].ToDecimal())
                    .ThenByDescending(feeRow => feeRow["FID"].ToLong())
                    .FirstOrDefault();

                // A piece that falls in no band adds nothing.
                if (matchedFee != null)
                {
                    totalExtraLongFee += matchedFee["FCOST"].ToDecimal();
                }
            }

            return totalExtraLongFee;
        }

        /// <summary>
        /// 计算预估计算（赔偿)
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CalCost(WayBillModel wayBillModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            //获取当前登录用户信息
            UserSession userInfo = new UserSession();

            try
            {
                //验证用户Session
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out userInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");

                    return Json(response);
                }

                var wayBillFeeMode = new WayBillFeeModel();

                if (wayBillFeeMode != null && wayBillFeeMode.ShippingMethodId != null)
                {
                    wayBillModel.ShippingMethodId = wayBillFeeMode.ShippingMethodId;
                }

                // LoginCompany has to be resolved before CalCostFreight, which receives userInfo.
                userInfo.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                //计算总成本
                wayBillFeeMode = WayBillDALHelper.CalCostFreight(wayBillModel, userInfo);

                // A null result from CalCostFreight leaves the response at Fail with no message.
                if (wayBillFeeMode != null)
                {
                    response.code = HttpResponseCode.Success;

                    response.data = wayBillFeeMode;
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("费用计算失败：{0}！", ex.Message);

                //记录错误日志
                CommonController.WriteErroLog(userInfo, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }
        #endregion

        #region 设置客户和采购费用

        /// <summary>
        /// 设置客户费用
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult SetWayBillExpenses(WayBillModel wayBillModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            //获取当前登录用户信息
            UserSession userInfo = new UserSession();

            try
            {

                //验证用户Session
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out userInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");

                    return Json(response);
                }

                // The modifier is taken from the validated session and overwrites any value the
                // client sent.
                wayBillModel.ModifierId = userInfo.UserId;

                userInfo.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                //设置客户费用
                bool result = WayBillDALHelper.SetWayBillExpenses(wayBillModel, userInfo);

                // A false result keeps Fail and returns an empty message, because only exceptions
                // set msg.
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "设置费用成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("设置费用失败：{0}！", ex.Message);

                //记录错误日志
                CommonController.WriteErroLog(userInfo, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        /// <summary>
        /// 设置成本费用
        /// </summary>
        /// <param name="wayBillCost"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult SetWayBillCost(WayBillCostModel wayBillCost)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            //获取当前登录用户信息
            UserSession userInfo = new UserSession();

            try
            {
                //验证用户Session
                if (!CommonFunctionHelper.ValidSession(wayBillCost.Token, out userInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");

                    return Json(response);
                }

                //设置成本金额
                bool result = WayBillDALHelper.SetWayBillCost(userInfo, wayBillCost);

                // This action does not resolve LoginCompany before calling SetWayBillCost, so
                // userInfo goes to the helper as the session produced it.
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "设置成本费用成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("设置成本费用失败：{0}！", ex.Message);

                //记录错误日志
                CommonController.WriteErroLog(userInfo, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }
        #endregion
        #region 重置客户和采购费用

        /// <summary>
        /// 批量重置客户费用
        /// </summary>
        /// <param name="wayBillModelList"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult Batch_ResetWayBillExpenses(List<WayBillModel> wayBillModelList)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            //获取当前登录用户信息
            UserSession userInfo = new UserSession();

            // The token of the first list item authenticates the whole batch. An empty or null
            // list throws on that access, and the catch turns it into the failure message.
            try
            {

                //验证用户Session
                if (!CommonFunctionHelper.ValidSession(wayBillModelList[0].Token, out userInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");

                    return Json(response);
                }

                // Every item is stamped with the same session user as its modifier, whatever each
                // item carried.
                foreach (var item in wayBillModelList)
                {
                    item.ModifierId = userInfo.UserId;
                }
                string msg = "";
                userInfo.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                //重置客户费用
                bool result = WayBillDALHelper.Batch_ResetWayBillExpenses(wayBillModelList, userInfo, ref msg);
                // The helper's message is returned whether the batch succeeded or not, so
                // partial-failure details reach the caller.
                response.msg = msg;
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("重置设置费用失败：{0}！", ex.Message);

                //记录错误日志
                CommonController.WriteErroLog(userInfo, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        /// <summary>
        /// 重置设置客户费用
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ResetWayBillExpenses(WayBillModel wayBillModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            //获取当前登录用户信息
            UserSession userInfo = new UserSession();

            try
            {

                //验证用户Session
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out userInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");

                    return Json(response);
                }

                // As in SetWayBillExpenses, the modifier comes from the session before the reset
                // runs, and the company is resolved before the DAL call.
                wayBillModel.ModifierId = userInfo.UserId;

                userInfo.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                //重置客户费用
                bool result = WayBillDALHelper.ResetWayBillExpenses(wayBillModel, userInfo);

                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "重置设置费用成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("重置设置费用失败：{0}！", ex.Message);

                //记录错误日志
                CommonController.WriteErroLog(userInfo, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }
        #endregion
    }
}
