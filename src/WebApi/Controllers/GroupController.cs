/*
 * Handles group-buying (拼团) operations over HTTP: querying, joining, closing, transferring out of
 * and leaving groups, adding parcels to a member's child waybill, exporting bills and reading
 * dashboard counts. Every action first checks the token with ValidSession and then, only if that
 * fails, with ExternalValidSession. Most actions read the raw body, URL-decode it, deserialize it
 * into Conditions and use only the first row of the DataTable built from tjdsz提交的数组. The work is
 * then either handed to GroupDALHelper/WayBillDALHelper or done by building SQL text that
 * SqlHelper runs, with SqlValue doubling quotes in many embedded values. Results go back as an
 * HttpResponseModel wrapped by Json; code starts as Fail and is set to Success only on specific
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Http;
using log4net;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Conditions = MIROVIA.Services.LY.DAL.ToolClass.Conditions;
using ToolClass = MIROVIA.Services.LY.DAL.ToolClass;
namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// The actions share no instance state; each builds its own response model and session, and the
    /// only static member is the logger.
    /// </summary>
    public class GroupController : ApiController
    {
        /// <summary>
        /// Only ExportGroupbill writes to this logger, to trace which export branch ran and what
        /// path it produced.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger("logger");
        /// <summary>
        /// 查询客户参与的未成团的拼团信息
        /// </summary>
        /// <param name="groupBuyingInfo"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryCustomerGroup(GroupBuyingInfo groupBuyingInfo)
        {
            HttpResponseModel obj = new HttpResponseModel();
            obj.code = HttpResponseCode.Fail;
            // Starts as an empty session so the catch block has a session object to pass to the
            // error log, even when groupBuyingInfo is null and reading its Token throws before
            // validation runs.
            UserSession GetUserSession = new UserSession();

            try
            {
                //身份验证
                if (!CommonFunctionHelper.ValidSession(groupBuyingInfo.Token, out GetUserSession) && !CommonFunctionHelper.ExternalValidSession(groupBuyingInfo.Token, out GetUserSession))
                {
                    // Returned while code is still Fail; the DAL is never called for an
                    // unauthenticated token.
                    obj.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(obj);
                }

                // The DAL returns the full result set, and any paging below is done in memory on
                // that list.
                List<GroupBuyingInfo> list = GroupDALHelper.QueryCustomerGroup(groupBuyingInfo, GetUserSession);
                // Paging applies only when page and limit are both positive. Otherwise the whole
                // list is returned and count is left unset.
                if (groupBuyingInfo.page > 0 && groupBuyingInfo.limit > 0)
                {
                    // Count is taken before Skip/Take, so it is the total number of matches and
                    // not the size of the returned page.
                    obj.count = list.Count;
                    // Page numbers start at 1. For example, page 3 with limit 10 skips 20 items
                    // and returns items 21–30. A page past the end gives an empty list and still
                    // reports Success.
                    list = list.Skip((groupBuyingInfo.page - 1) * groupBuyingInfo.limit).Take(groupBuyingInfo.limit).ToList();
                }

                obj.code = HttpResponseCode.Success;
                obj.data = list;
            }
            catch (Exception ex)
            {
                obj.msg = string.Format("查询客户参与的未成团拼团信息失败：{0}！", ex.Message);
                // Errors are logged with the detailed text from GetExceptionMessage, while the
                // client only sees ex.Message inside obj.msg.
                CommonController.WriteErroLog(GetUserSession, ErrorLogType.QueryShippingMarks, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(obj);
        }

        [HttpPost]
        public IHttpActionResult joinGroup()
        {

            HttpResponseModel obj = new HttpResponseModel();
            obj.code = HttpResponseCode.Fail;
            UserSession GetUserSession = new UserSession();
            // The body is read synchronously through .Result and URL-decoded as a whole before
            // JSON deserialization.
            string kb = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            Conditions sla = ToolClass.Transformation.ToObject<Conditions>(kb);
            // UrlDecode turns '+' into a space, so both '+' and ' ' are rewritten to "%2B" before
            // the token is validated. A request with no Token throws here.
            sla.Token = sla.Token.Replace("+", "%2B").Replace(" ", "%2B");
            //身份验证
            if (!CommonFunctionHelper.ValidSession(sla.Token, out GetUserSession) && !CommonFunctionHelper.ExternalValidSession(sla.Token, out GetUserSession))
            {
                obj.msg = string.Format("身份识别错误，请重新登录！");
                return Json(obj);
            }
            // Only row 0 of the posted array is used. An empty array makes Rows[0] throw.
            DataTable dtGroup = ToolClass.Transformation.ToTable(ToolClass.Transformation.ToJson1(sla.tjdsz提交的数组));
            string groupId = dtGroup.Rows[0]["TID"].ToString();
            // Format arguments 0, 2 and 4 are all the session user id, and 1 and 3 are the group
            // id. The user is therefore both the member and the creator. Because the INSERT ...
            // SELECT is guarded by NOT EXISTS, a repeat call inserts nothing instead of adding a
            // duplicate membership.
            string sql = string.Format(@"
           INSERT INTO T_SAL_GROUPCUSTOMER
           (FCUSTOMERID
           ,FGROUPID
           ,FCREATERID
           ,FCREATEDATE
           ,FGUID)
     SELECT
           {2},'{3}',{4},GETDATE(),NEWID() where not exists(select * from T_SAL_GROUPCUSTOMER where FCUSTOMERID={0} and FGROUPID='{1}')", GetUserSession.UserId, SqlValue(groupId), GetUserSession.UserId, SqlValue(groupId), GetUserSession.UserId);

            // Rows affected is 1 for a new member and 0 if the user was already in the group. Both
            // cases report Success, and the count appears only in msg.
            int count = SqlHelper.ExecuteSQL(sql, null);
            obj.code = HttpResponseCode.Success;
            obj.msg = "执行成功条数：" + count;
            return Json(obj);
        }
        /// <summary>
        /// 修改拼团成员的状态(一般是仓库拣货的时候改变的)
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult UpdateGroupDataStatus()
        {
            HttpResponseModel obj = new HttpResponseModel();
            obj.code = HttpResponseCode.Fail;
            UserSession GetUserSession = new UserSession();
            string kb = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            Conditions sla = ToolClass.Transformation.ToObject<Conditions>(kb);
            sla.Token = sla.Token.Replace("+", "%2B").Replace(" ", "%2B");
            //身份验证
            if (!CommonFunctionHelper.ValidSession(sla.Token, out GetUserSession) && !CommonFunctionHelper.ExternalValidSession(sla.Token, out GetUserSession))
            {
                obj.msg = string.Format("身份识别错误，请重新登录！");
                return Json(obj);
            }
            DataTable dtGroup = ToolClass.Transformation.ToTable(ToolClass.Transformation.ToJson1(sla.tjdsz提交的数组));
            string expressNO = dtGroup.Rows[0]["ExpressNO"].ToString();
            long customerId = 0;//要拣货的拼团客户Id
            if (dtGroup.Rows[0]["CustomerId"] != null)
            {
                // Convert.ToInt64 throws if the column holds text that is not a number.
                customerId = Convert.ToInt64(dtGroup.Rows[0]["CustomerId"]);
            }
            else
            {
                obj.msg = string.Format("请传要拣货的拼团客户Id！");
            }
            // The whole response object is replaced by what the DAL returns, so the code and
            // message come from GroupDALHelper.
            obj = GroupDALHelper.UpdateGroupDataStatus(expressNO, customerId);
            return Json(obj);
        }
        /// <summary>
        /// 导出拼团账单
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExportGroupbill()
        {
            HttpResponseModel obj = new HttpResponseModel();
            obj.code = HttpResponseCode.Fail;
            UserSession GetUserSession = new UserSession();
            string kb = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            Conditions sla = ToolClass.Transformation.ToObject<Conditions>(kb);
            sla.Token = sla.Token.Replace("+", "%2B").Replace(" ", "%2B");
            //身份验证
            if (!CommonFunctionHelper.ValidSession(sla.Token, out GetUserSession) && !CommonFunctionHelper.ExternalValidSession(sla.Token, out GetUserSession))
            {
                obj.msg = string.Format("身份识别错误，请重新登录！");
                return Json(obj);
            }
            logger.Info("进入方法");
            DataTable dtGroup = ToolClass.Transformation.ToTable(ToolClass.Transformation.ToJson1(sla.tjdsz提交的数组));
            DataRow row = dtGroup.Rows[0];
            // The request URI is lower-cased before lookup, so the case labels below must be
            // lower-case to match.
            string CompanyName = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
            string path = string.Empty;
            logger.Info("进入公司名:" + CompanyName);


            switch (CompanyName)
            {
                case "gallaro":
                case "symelia":
                case "eltalin":
                case "teldavel":
                    logger.Info("导出前:" + CompanyName);
                    // The first posted row must carry FCOMBINENO. That value selects the bill, and
                    // the company name selects the custom layout.
                    path = GroupDALHelper.ExportGroupBillCustom(CompanyName, row["FCOMBINENO"].ToString(), GetUserSession);
                    // An empty or whitespace path from the custom exporter means nothing was
                    // produced, so Fail is kept. The path, empty or not, is still placed in msg.
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        obj.code = HttpResponseCode.Fail;
                    }
                    else
                    {
                        obj.code = HttpResponseCode.Success;
                    }
                    obj.msg = path;

                    // The data field carries the marker "custom" on the custom-export branches;
                    // the default branch leaves data unset.
                    obj.data = "custom";
                    logger.Info("结束:" + path);


                    break;
                case "galtalia":
                    logger.Info("导出前:" + CompanyName);
                    path = GroupDALHelper.ExportGroupBillCustom(CompanyName, row["FCOMBINENO"].ToString(), GetUserSession);
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        obj.code = HttpResponseCode.Fail;
                    }
                    else
                    {
                        obj.code = HttpResponseCode.Success;
                    }
                    obj.msg = path;


                    obj.data = "custom";
                    logger.Info("结束:" + path);


                    break;
                default:
                    #region 数据查询
                    ///*只联合包裹子运单*/
                    string Sql = string.Format(@"select a.CreateDate,k.FINSIDENO InsideNO,a.Marks,c.Name as PortName,isnull(h.QTY,a.QTY) as QTY,isnull(h.Weight,a.Weight) as Weight ,isnull(h.Volume,a.Volume) as Volume,g.FNAME as CurrencyName,UnitPrice,Freight,Tax,PayCharge,(SpecialOperationFee+DeliveryCharge+ExtrasAmount+PackingCharge+InsuranceCost+FumigationCost+CustomsClearanceFee-a.PreferentialAmount) as OtherTotalCost,TotalAmount,a.Remarks, a.GoodsName,e.ExternalNO,i.FNumber fatherNumber,a.Id,a.Number,CustomerNumber,a.CustomerName,  CombineNO,CustomerId,f.FCURRENCYID,a.GoodsNatureName,a.Status,a.CustRemarks
                                                   ,ShippingMethodNumber,ShippingMethodName,ShippingMethodId
                                                    ,a.GoodsNatureId,IsCombine,ShippingChannelId,ShippingChannelNumber,ShippingChannelName
                                                    ,WriteOffStatus,WriteOffAmount,ExtrasAmount,PrintFormatId,PrintFormatName
                                                    ,DeliveryCharge,PackingCharge,SpecialOperationFee,PayCharge,TotalAmount,ChannelRemark,ChannelSupplierRemark                                                             
                                                    ,CustomerVolume,PreferentialAmount,ChargeVolume,a.TrackNo,a.CostFreight,ChannelSupplierId,a.ActualPayment
                                                    ,Postcode,Address,Tel,Consignees,a.PortId ,a.SalerName,a.SalerId,(ActualPayment-j.FTOTALAMOUNT) as Profit,CustomsClearanceFee,FumigationCost
                                                    ,(ActualPayment-WriteOffAmount) as Arrears,case when d.LoadingDate is null then a.DeliveryDate else d.LoadingDate end as LoadingDate,PackedDate,a.DeliveryDate,a.BillRemarks,PaymentStatus,InsuranceCost
                                                    ,CustNumer
                                                    ,j.FTOTALAMOUNT as TotalCost,a.CompanyName,a.FeeId,g.FNumber as CurrencyNumber,a.StorageDate,a.PsRemarks,d.STARTDATE,d.ESTIMATEDARRIVALDATE
                                                    
                                                    from V_SAL_WayBill_FEE a left join V_BD_Channel_supplier b on a.ChannelSupplierId=b.Id
                                                    left join V_BD_SupportInfo c on a.PortId=c.Id 
                                                     left join (select t3.BillId,max(ContainerId) as ContainerId, (select string_agg(t2.ExternalNO, ',') from 
                                                     V_SAL_ContrainerEntry t1 
                                                    left join V_SAL_Container  t2 on t1.ContainerId=t2.Id where t1.BillId=t3.BillId) as ExternalNO
	                                                    from  V_SAL_ContrainerEntry t3 group by t3.BillId ) e on a.Id=e.BillId
	                                                    left join(select Id,LoadingDate,STARTDATE,ESTIMATEDARRIVALDATE from  V_SAL_Container) d on d.Id=e.ContainerId 
                                                    left join T_BD_CUSTOMER f on f.FID=a.CustomerId
                                                    left join (select FWAYBILLID,sum(FQTY) as QTY,sum(FWeight)as Weight,sum(FVOLUME) AS Volume
                                                    from T_SAL_CONTAINER_W  group by FWAYBILLID) as h on h.FWAYBILLID=a.Id 
                                                    left Join T_BD_CURRENCY g on f.FCURRENCYID=g.FID left join T_SAL_WayBill_C j on j.FWAYBILLID=a.Id
                                                     left join T_SAL_WAYBILL_STATISTICS k on a.Id=k.FWAYBILLID left join T_SAL_WAYBILL i on i.FID='{0}'
                                                    where a.COMBINENO ='{1}' ", SqlValue(row["FCOMBINENO"]), SqlValue(row["FCOMBINENO"]));

                    // Only the first result table is used; it may be empty if no waybill carries
                    // this combine number.
                    DataTable dtWayBillList = SqlHelper.Query(Sql).Tables[0];
                    #endregion
                    // Unlike the custom branches, this branch reports Success whatever path
                    // ExportGroupBill returns.
                    path = GroupDALHelper.ExportGroupBill(dtWayBillList, GetUserSession);
                    obj.code = HttpResponseCode.Success;
                    obj.msg = path;
                    break;
            }
            return Json(obj);
        }

        [HttpPost]
        public IHttpActionResult ExportGroupbillCustom()
        {
            HttpResponseModel obj = new HttpResponseModel();
            obj.code = HttpResponseCode.Fail;
            UserSession GetUserSession = new UserSession();
            string kb = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            Conditions sla = ToolClass.Transformation.ToObject<Conditions>(kb);
            sla.Token = sla.Token.Replace("+", "%2B").Replace(" ", "%2B");
            //身份验证
            if (!CommonFunctionHelper.ValidSession(sla.Token, out GetUserSession) && !CommonFunctionHelper.ExternalValidSession(sla.Token, out GetUserSession))
            {
                obj.msg = string.Format("身份识别错误，请重新登录！");
                return Json(obj);
            }

            DataTable dtGroup = ToolClass.Transformation.ToTable(ToolClass.Transformation.ToJson1(sla.tjdsz提交的数组));
            DataRow row = dtGroup.Rows[0];
            string path = GroupDALHelper.ExportGroupBillCustom(row["CustomerCode"].ToString(), row["FCOMBINENO"].ToString(), GetUserSession);
            if (string.IsNullOrWhiteSpace(path))
            {
                obj.code = HttpResponseCode.Fail;
            }
            else
            {
                obj.code = HttpResponseCode.Success;
            }
            obj.msg = path;
            return Json(obj);
        }

        /// <summary>
        /// 导出团购订单货值统计表
        /// </summary>
        /// <param name="exportModel">导出参数</param>
        /// <returns>HttpResponse</returns>
        [HttpPost]
        public IHttpActionResult ExportGroupBuyingGoodsValue(GroupBuyingGoodsValueExportModel exportModel)
        {
            HttpResponseModel obj = new HttpResponseModel();
            obj.code = HttpResponseCode.Fail;
            UserSession GetUserSession = new UserSession();

            try
            {
                if (exportModel == null)
                {
                    obj.msg = "导出团购订单货值统计表失败：参数不能为空！";
                    return Json(obj);
                }

                // A missing token becomes an empty string instead of throwing, so it simply fails
                // validation.
                exportModel.Token = exportModel.Token == null ? "" : exportModel.Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(exportModel.Token, out GetUserSession)
                    && !CommonFunctionHelper.ExternalValidSession(exportModel.Token, out GetUserSession))
                {
                    obj.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(obj);
                }

                // FID wins when it is positive, otherwise Id is used. For example, FID null and Id
                // 42 gives 42. With both missing or non-positive the result is 0, and the request
                // is rejected below.
                long groupFId = exportModel.FID.GetValueOrDefault() > 0 ? exportModel.FID.GetValueOrDefault() : exportModel.Id.GetValueOrDefault();
                if (groupFId <= 0)
                {
                    obj.msg = "导出团购订单货值统计表失败：缺少拼团FID！";
                    return Json(obj);
                }

                string path = GroupDALHelper.ExportGroupBuyingGoodsValue(groupFId, GetUserSession);
                // A blank path means no rows were exported; code stays Fail and a not-found
                // message is returned instead of an error.
                if (string.IsNullOrWhiteSpace(path))
                {
                    obj.msg = "未查询到可导出的拼团订单货值数据！";
                    return Json(obj);
                }

                obj.code = HttpResponseCode.Success;
                obj.msg = path;
                // The same "custom" marker is used here as in the custom bill export.
                obj.data = "custom";
            }
            catch (Exception ex)
            {
                obj.msg = string.Format("导出团购订单货值统计表失败：{0}！", ex.Message);
                // This log call passes a literal string as the log type, whereas the other actions
                // pass ErrorLogType members.
                CommonController.WriteErroLog(GetUserSession, "导出团购订单货值统计表", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(obj);
        }

     

        /// <summary>
        /// 客户转团
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult TransferGroup()
        {
            HttpResponseModel obj = new HttpResponseModel();
            obj.code = HttpResponseCode.Fail;
            UserSession GetUserSession = new UserSession();
            string kb = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            Conditions sla = ToolClass.Transformation.ToObject<Conditions>(kb);
            sla.Token = sla.Token.Replace("+", "%2B").Replace(" ", "%2B");
            //身份验证
            if (!CommonFunctionHelper.ValidSession(sla.Token, out GetUserSession) && !CommonFunctionHelper.ExternalValidSession(sla.Token, out GetUserSession))
            {
                obj.msg = string.Format("身份识别错误，请重新登录！");
                return Json(obj);
            }
            DataTable dtWaybillInfo = ToolClass.Transformation.ToTable(ToolClass.Transformation.ToJson1(sla.tjdsz提交的数组));
            DataRow drRow = dtWaybillInfo.Rows[0];
            string TH = drRow["TH"].ToString();
            string KDID = drRow["KDID"].ToString();
            string sourceWaybillFID = drRow["SourceWaybillFID"].ToString();


            /*只联合包裹子运单*/
            string sql = @"  select t1.*,t2.FID FatherFID,t0.FNUMBER FatherNumber,t0.FID FJID
  from  T_SAL_WAYBILL t0
  left join T_SAL_WAYBILL t1 on t0.FID::text=t1.FCOMBINENO 
left join T_SAL_GROUPBUYING t2 on t0.FID=t2.FWAYBILLID
where t0.FID='" + SqlValue(TH) + @"' ;";
            // The second statement fetches the express and, through T_SAL_WAYBILL_E, the waybill
            // it is currently linked to.
            sql += @"  select a.*,b.FWAYBILLID from T_SAL_DELIVERYEXPRESS a left join T_SAL_WAYBILL_E  b on a.fid=b.FEXPRESSID where a.FID='" + SqlValue(KDID) + @"';";

            // Both statements run in one call and come back as two tables in the same order.
            DataSet ds = SqlHelper.Query(sql);
            DataTable dt = ds.Tables[0];
            // The express must exist; otherwise Rows[0] on the second table throws.
            DataRow dr = ds.Tables[1].Rows[0];


            // The receiving member is the express's own customer, not the session user.
            string newcustomerid = dr["FCUSTOMERID"].ToString();//客户id
            string fatherid = dt.Rows[0]["FatherFID"].ToString();//团id

            string fathernumer = dt.Rows[0]["FatherNumber"].ToString();//团编号
            string payid = dt.Rows[0]["FJID"].ToString();

            // Reuses the child waybill this customer already has in the target group. Rows with a
            // null FCUSTOMERID never match.
            DataRow[] SearchDr = dt.Select(" FCUSTOMERID='" + newcustomerid + "' ");
            string waybillid = "";
            sql = "";
            if (SearchDr.Count() > 0)
            {
                waybillid = SearchDr[0]["FID"].ToString();
            }
            else
            {
                //新客户
                //加入拼团
                GroupBuyingModel groupBuyingModel = GroupDALHelper.GetChildWayBill(fatherid, newcustomerid, GetUserSession);
                waybillid = groupBuyingModel.WaybillId.ToString();

                // Like joinGroup, NOT EXISTS keeps the membership insert from duplicating. Here,
                // though, both the member and the creator are the express's customer.
                sql += @"" +
                      "INSERT INTO T_SAL_GROUPCUSTOMER" +
                      "(FCUSTOMERID" +
                      ",FGROUPID" +
                      ",FCREATERID" +
                      ",FCREATEDATE" +
                      ",FGUID)SELECT " +
                      "" + newcustomerid + @"," + fatherid + "," + newcustomerid + ",GETDATE(),NEWID() where not exists(select * from T_SAL_GROUPCUSTOMER where FCUSTOMERID=" + newcustomerid + " and FGROUPID=" + fatherid + ");";

                // Moves the waybill under the father FID and renames it to the father number plus
                // '_' plus the count of waybills carrying that combine number, which is evaluated
                // when the statement runs. If the count is 3, the suffix is _3.
                sql += " update T_SAL_WAYBILL set FCOMBINENO='" + payid + "',FCUSTOMERID='" + newcustomerid + "',FNUMBER='" + fathernumer + "'+'_'+cast((select count(1) from  T_SAL_WAYBILL b where FCOMBINENO='" + payid + @"') as varchar(10)) where FId=" + waybillid + ";";
            }


            // Relinks the express to the chosen waybill.
            sql += @" update T_SAL_WAYBILL_E set FWAYBILLID='" + waybillid + @"' where FEXPRESSID='" + SqlValue(KDID) + "';";

            // The delete must come after the relink. The old waybill is removed only when the
            // subquery finds no links left, so a waybill that still has other parcels is kept.
            sql += @" delete from T_SAL_WAYBILL where FID='" + dr["FWAYBILLID"]?.ToString() + @"' and (select count(1) from T_SAL_WAYBILL_E where FWAYBILLID= '" + dr["FWAYBILLID"]?.ToString() + @"' )=0;";

            // All statements run in one ExecuteSQL call, and count is the total rows affected
            // across them.
            int count = SqlHelper.ExecuteSQL(sql, null);

            //操作统计表
            WayBillDALHelper.UpdateWayBillStatistics(Convert.ToInt64(waybillid));
            //转团，退团快递运单，都先恢复拣货状态
            GroupDALHelper.UpdateGroupDataStatus(KDID, 0);
            // Success depends only on the combined affected-row count; the two helper calls above
            // run either way.
            if (count > 0)
            {
                obj.code = HttpResponseCode.Success;
                obj.msg = string.Format("转团成功!");
            }
            return Json(obj);
        }


        /// <summary>
        /// 退团
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult RefundGroup()
        {
            HttpResponseModel obj = new HttpResponseModel();
            obj.code = HttpResponseCode.Fail;
            UserSession GetUserSession = new UserSession();
            string kb = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            Conditions sla = ToolClass.Transformation.ToObject<Conditions>(kb);
            sla.Token = sla.Token.Replace("+", "%2B").Replace(" ", "%2B");
            //身份验证
            if (!CommonFunctionHelper.ValidSession(sla.Token, out GetUserSession) && !CommonFunctionHelper.ExternalValidSession(sla.Token, out GetUserSession))
            {
                obj.msg = string.Format("身份识别错误，请重新登录！");
                return Json(obj);
            }
            DataTable dtWaybillInfo = ToolClass.Transformation.ToTable(ToolClass.Transformation.ToJson1(sla.tjdsz提交的数组));
            string childWaybillFID = dtWaybillInfo.Rows[0]["childWaybillFID"].ToString();
            string KDID = dtWaybillInfo.Rows[0]["KDID"].ToString();


            // Clears FISORDER only when FSTATUS is Instock or Waitstock. Any other status affects
            // 0 rows, and nothing else is changed.
            string sql = string.Format("update T_SAL_DELIVERYEXPRESS set FISORDER='' where fid='{0}' and FSTATUS in ('{1}','{2}');"
              , SqlValue(KDID), ExpressStatus.Instock, ExpressStatus.Waitstock);
            int count2 = SqlHelper.ExecuteSQL(sql, null);
            if (count2 > 0)
            {
                // Unlinks the express from every waybill it was attached to.
                sql = "delete from T_SAL_WAYBILL_E where FEXPRESSID='" + SqlValue(KDID) + "'";
                count2 = SqlHelper.ExecuteSQL(sql, null);
                //操作统计表
                WayBillDALHelper.UpdateWayBillStatistics(Convert.ToInt64(childWaybillFID));

                // The child waybill is deleted only if no other parcel links remain, so a member
                // with several parcels keeps the waybill.
                sql = @" delete from T_SAL_WAYBILL where FId='" + SqlValue(childWaybillFID) + @"' and (select count(1) from T_SAL_WAYBILL_E where FWAYBILLID= '" + SqlValue(childWaybillFID) + @"' )=0;";
                count2 += SqlHelper.ExecuteSQL(sql, null);
                // Success is reported once the gate passes, whatever the delete counts were.
                obj.code = HttpResponseCode.Success;
                obj.msg = string.Format("退团成功!");
            }
            else
            {
                // This is the only failure message, returned whenever the status gate updated
                // nothing.
                obj.msg = string.Format("退团失败!退团的快递已拣货不可退团");
            }
            return Json(obj);
        }

        /// <summary>
        /// 拼团发起(添加)
        /// </summary>
        /// <param name="groupBuyingModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddGroup(GroupBuyingModel groupBuyingModel)
        {
            HttpResponseModel obj = new HttpResponseModel();
            obj.code = HttpResponseCode.Fail;
            UserSession GetUserSession = new UserSession();

            try
            {
                //身份验证
                if (!CommonFunctionHelper.ValidSession(groupBuyingModel.Token, out GetUserSession) && !CommonFunctionHelper.ExternalValidSession(groupBuyingModel.Token, out GetUserSession))
                {
                    obj.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(obj);
                }

                // LoginCompany is filled from the request URL before the DAL call, so AddGroup
                // receives the company along with the session.
                GetUserSession.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                string resultMsg = GroupDALHelper.AddGroup(groupBuyingModel, GetUserSession);
                // The DAL signals success with the literal string "true"; any other string is
                // passed to the client as the failure message.
                if (resultMsg == "true")
                {
                    obj.code = HttpResponseCode.Success;
                    obj.msg = "发起拼团成功！";
                }
                else
                {
                    obj.code = HttpResponseCode.Fail;
                    obj.msg = resultMsg;
                }
            }
            catch (Exception ex)
            {
                obj.msg = string.Format("发起拼团失败：{0}！", ex.Message);
                CommonController.WriteErroLog(GetUserSession, ErrorLogType.AddGroup, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(obj);
        }


        /// <summary>
        /// 拼团发起(修改状态)
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyGroup()
        {
            HttpResponseModel obj = new HttpResponseModel();
            obj.code = HttpResponseCode.Fail;
            UserSession GetUserSession = new UserSession();
            string kb = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            Conditions sla = ToolClass.Transformation.ToObject<Conditions>(kb);
            sla.Token = sla.Token.Replace("+", "%2B").Replace(" ", "%2B");
            //身份验证
            if (!CommonFunctionHelper.ValidSession(sla.Token, out GetUserSession) && !CommonFunctionHelper.ExternalValidSession(sla.Token, out GetUserSession))
            {
                obj.msg = string.Format("身份识别错误，请重新登录！");
                return Json(obj);
            }
            DataTable dtWaybill = ToolClass.Transformation.ToTable(ToolClass.Transformation.ToJson1(sla.tjdsz提交的数组));
            // Each DataTable is given its target table name before being handed to
            // TurnBatchInserOrUpdateSql.
            dtWaybill.TableName = "T_SAL_WAYBILL";

            string IsSql = "";
            // IsSql is passed by ref through every TurnBatchInserOrUpdateSql call below, so each
            // call sees the value left by the previous one.
            string Sql = ToolClass.SqlHelper.TurnBatchInserOrUpdateSql(dtWaybill, ref IsSql, "Y", 1);
            if (sla.tjdsz1提交的数组1 != null)
            {
                DataTable dtGroupBuying = ToolClass.Transformation.ToTable(ToolClass.Transformation.ToJson1(sla.tjdsz1提交的数组1));
                dtGroupBuying.TableName = "T_SAL_GROUPBUYING";
                // Only the first group-buying row gets FID set, and it is set to sla.ids, which is
                // also the group id used by the type "1" and "2" statements.
                dtGroupBuying.Rows[0]["FID"] = sla.ids;
                Sql += SqlHelper.TurnBatchInserOrUpdateSql(dtGroupBuying, ref IsSql, "N", 1);
            }
            if (sla.type == "0")
            {
                DataTable dtWaybillFee = ToolClass.Transformation.ToTable(ToolClass.Transformation.ToJson1(sla.tjdsz0提交的数组0));
                dtWaybillFee.TableName = "T_SAL_WAYBILL_FEE";
                Sql += SqlHelper.TurnBatchInserOrUpdateSql(dtWaybillFee, ref IsSql, "Y", 0);
            }
            /*发车必须有一个客户的快递包裹，不能全是拼团客户的*/             
            #region 成团判断逻辑
           
            if (sla.type == "1") //成团逻辑控制
            {
                // For group ids, pairs the leader's customer (TZKHID, from the group record) with
                // the customer of each express linked to the group's child waybills (KDKHID).
                string kdsql = @" select a.FCUSTOMERID TZKHID,f.FCUSTOMERID KDKHID from T_SAL_GROUPBUYING a
  left join T_SAL_GROUPCUSTOMER b on a.FID=b.FGROUPID
  left join T_SAL_WAYBILL c on a.FWAYBILLID=c.FID 
  left join T_SAL_WAYBILL d on c.FID::text=d.FCOMBINENO 
  left join T_SAL_WAYBILL_E e on d.FID=e.FWAYBILLID
  left join T_SAL_DELIVERYEXPRESS f on e.FExpressID=f.FID
  where a.fid='" + SqlValue(sla.ids) + "'";
                DataTable dttmps = SqlHelper.Query(kdsql).Tables[0];

                // Closing needs at least one express from a customer other than the leader. For
                // example, leader 7 with express owners 7 and 7 is refused, while 7 and 9 passes.
                // Null KDKHID rows never satisfy the <> test, and an empty result makes Rows[0]
                // throw.
                if (dttmps.Select(" KDKHID <>" + dttmps.Rows[0]["TZKHID"]?.ToString()).Count() == 0)
                {
                    obj.msg = string.Format("该团至少有一个非团长的快递才可成团！");
                    return Json(obj);
                }
                // Closing stamps both the cutoff time and the modify date with the current time.
                Sql += " update T_SAL_GROUPBUYING set FCUTOFFTIME=GETDATE(),FMODIFYDATE=GETDATE() where FID='" + SqlValue(sla.ids) + "';";
            }
            else if (sla.type == "2")
            {
                // Type "2" reopens the group by clearing the cutoff time.
                Sql += " update T_SAL_GROUPBUYING set FCUTOFFTIME=null where FID='" + SqlValue(sla.ids) + "';";
            }
            #endregion
          
            // Every statement runs in one call. Success means at least one row was affected
            // anywhere in the batch.
            int count = SqlHelper.ExecuteSQL(Sql, null);
            if (count > 0)
            {
                obj.code = HttpResponseCode.Success;
                obj.msg = string.Format("操作成功！");
            }
            return Json(obj);
        }
     
        /// <summary>
        /// 添加拼团运单
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddWaybillAndExpress()
        {
            HttpResponseModel obj = new HttpResponseModel();
            obj.code = HttpResponseCode.Fail;
            UserSession GetUserSession = new UserSession();
            string kb = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            Conditions sla = ToolClass.Transformation.ToObject<Conditions>(kb);
            sla.Token = sla.Token.Replace("+", "%2B").Replace(" ", "%2B");
            //身份验证
            if (!CommonFunctionHelper.ValidSession(sla.Token, out GetUserSession) && !CommonFunctionHelper.ExternalValidSession(sla.Token, out GetUserSession))
            {
                obj.msg = string.Format("身份识别错误，请重新登录！");
                return Json(obj);
            }
            DataTable dtWaybillInfo = ToolClass.Transformation.ToTable(ToolClass.Transformation.ToJson1(sla.tjdsz提交的数组));
            DataRow drRow = dtWaybillInfo.Rows[0];
            // May be blank; in that case the child waybill is looked up or created further down.
            string childWaybillFID = drRow["ChildWAYBILLID"].ToString();


            string fatherid = drRow["FatherFID"].ToString();//父运单id
            string fathernumber = drRow["FatherNumber"].ToString();//父运单号
            string expressNO = drRow["FEXPRESSNO"].ToString();


            // Quotes are doubled first, then each comma becomes "','", so "A1,B2" ends up inside
            // the IN list as 'A1','B2'.
            expressNO = SqlValue(expressNO).Replace(",", "','");
            string fgroupid = drRow["GroupFID"].ToString();
            string customerid = "0";

            if (dtWaybillInfo.Columns.Contains("FCUSTOMERID"))
            {
                customerid = drRow["FCUSTOMERID"].ToString() == "" ? "0" : drRow["FCUSTOMERID"].ToString();
            }

            // Returns three tables in order. The first holds the expresses matching the numbers,
            // ignoring empty numbers. The second holds this customer's existing child under the
            // father, with childCount set to the father's child total plus one. The third holds
            // the status of the group's father waybill.
            string sql = "select FISORDER,FID,FCUSTOMERID from T_SAL_DELIVERYEXPRESS where FEXPRESSNO in('" + expressNO + "') and FEXPRESSNO<>'' and FEXPRESSNO is not null ;";
            sql += "select FID,(select count(1) from T_SAL_WAYBILL where FCOMBINENO='" + SqlValue(fatherid) + @"')+1  childCount from T_SAL_WAYBILL where FCOMBINENO='" + SqlValue(fatherid) + "' and fCustomerID='" + SqlValue(customerid) + "';";
            sql += "select FStatus from T_SAL_WAYBILL where FID=(select FWAYBILLID from T_SAL_GROUPBUYING where FID='" + SqlValue(fgroupid) + "' limit 1)";

            DataSet ds = SqlHelper.Query(sql);
            DataTable dt = ds.Tables[0];
            DataTable dtChildWayBill = ds.Tables[1];
            DataTable dtFather = ds.Tables[2];
            // Only expresses that were found are checked, so numbers with no matching express are
            // left out. The request fails if none match or if any match is already marked '已下单'.
            if (dt.Rows.Count == 0 ||  dt.Select("  FISORDER='已下单' ").Count() > 0)
            {
                obj.msg = string.Format("有包裹未预报或已下单！");
                return Json(obj);
            }

            // When a customer is given, every matched express must belong to that customer.
            if (customerid != "0" && dt.Select("  FCUSTOMERID='" + customerid + "' ").Count() != (dt.Rows.Count))
            {
                obj.msg = string.Format("有包裹非该客户预报的！");
                return Json(obj);
            }
            // Adding is blocked once the father waybill status is '待拣货'. The group's father
            // waybill must exist, or Rows[0] throws.
            if (dtFather.Rows[0]["FStatus"].ToString() == "待拣货")
            {
                obj.msg = "待拣货，不能再添加包裹！";
                return Json(obj);
            }
            GroupBuyingModel child = new GroupBuyingModel();
            // True when this customer has no child waybill under the father yet.
            bool fidIsEmpty = dtChildWayBill.Rows.Count == 0;
            var number = "1";
            // With no posted id and no existing child, a child is obtained from GetChildWayBill.
            // The next number is the part after '_' in the most recently created numbered child
            // plus one; for example, "T55_4" gives 5. With no numbered child it stays "1".
            if ((string.IsNullOrWhiteSpace(childWaybillFID)) && fidIsEmpty)
            {
                child = GroupDALHelper.GetChildWayBill(fgroupid, customerid, GetUserSession);
                sql = string.Format("select FNUMBER Number from T_SAL_WAYBILL where FCOMBINENO = '{0}' and isnull(FNUMBER,'')<>'' order by fid desc limit 1"
                   , SqlValue(fatherid));
              

                //获取父运单号的数量，这样才可以保证添加运单的编码唯一


                DataTable dtNumber = SqlHelper.Query(sql).Tables[0];
                if (dtNumber != null && dtNumber.Rows.Count > 0)
                {
                    string numberStr = dtNumber.Rows[0]["Number"].ToString();
                    if (!string.IsNullOrWhiteSpace(numberStr))
                        number = (Convert.ToInt32(numberStr.Split('_')[1]) + 1).ToString();
                }

                childWaybillFID = child.WaybillId.ToString();
            }
            else if (string.IsNullOrWhiteSpace(childWaybillFID))
            {
                childWaybillFID = dtChildWayBill.Rows[0]["FID"].ToString();
            }
            // When the customer already has a child, childCount replaces the number. For example,
            // three children give 4.
            if (!fidIsEmpty)
            {
                number = dtChildWayBill.Rows[0]["childCount"].ToString();
            }

            #region 运单表关系表更改
            //update:运单表更改编码
            sql = " update T_SAL_WAYBILL set FNUMBER='T" + SqlValue(fatherid) + @"'+'_'+'" + number + "'  where FId='" + SqlValue(childWaybillFID) + @"' and FNUMBER='';";
            sql += @"update T_SAL_DELIVERYEXPRESS set FISORDER='已下单' where  FEXPRESSNO in('" + expressNO + @"') ;";
            //insert:销售运单快递
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                sql += " insert into T_SAL_WAYBILL_E (FWAYBILLID,FEXPRESSID)values ('" + SqlValue(childWaybillFID) + @"','"
                    + dt.Rows[i]["FID"]?.ToString() + "');";
            }
            #endregion
            int count = SqlHelper.ExecuteSQL(sql, null);
            //添加拼团客户统计
            WayBillDALHelper.InsertWayBillStatistics(Convert.ToInt64(childWaybillFID));
            //操作统计表
            WayBillDALHelper.UpdateWayBillStatistics(Convert.ToInt64(childWaybillFID));
            //操作备货表
            GroupDALHelper.InsertFExpressBill(fatherid);
            // Success is reported after the batch runs, without checking count.
            obj.code = HttpResponseCode.Success;
            obj.msg = string.Format("添加成功！");
            return Json(obj);
        }

        /// <summary>
        /// 首页角标工具
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ObtainCornerMarkers()
        {
            HttpResponseModel obj = new HttpResponseModel();
            obj.code = HttpResponseCode.Fail;
            UserSession GetUserSession = new UserSession();
            string kb = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            Conditions sla = ToolClass.Transformation.ToObject<Conditions>(kb);
            sla.Token = sla.Token.Replace("+", "%2B").Replace(" ", "%2B");
            //身份验证
            if (!CommonFunctionHelper.ValidSession(sla.Token, out GetUserSession) && !CommonFunctionHelper.ExternalValidSession(sla.Token, out GetUserSession))
            {
                obj.msg = string.Format("身份识别错误，请重新登录！");
                return Json(obj);
            }
            DataTable dt = ToolClass.Transformation.ToTable(ToolClass.Transformation.ToJson1(sla.tjdsz提交的数组));
            string where = "";
            // Each fragment starts with " and" so it can be appended after the existing WHERE
            // conditions in every sub-select.
            if (dt != null)
            {
                DataRow dr = dt.Rows[0];
                if (dt.Columns.Contains("SALERID") && !string.IsNullOrWhiteSpace(dr["SALERID"].ToString()))
                {
                    where += " and b.FSALERID='" + SqlValue(dr["SALERID"]) + "'";
                }
                // A customer matches either a group it leads or a group whose father waybill has a
                // child waybill owned by that customer.
                if (dt.Columns.Contains("FCUSTOMERID") && !string.IsNullOrWhiteSpace(dr["FCUSTOMERID"].ToString()))
                {
                    where += " and (a.FCUSTOMERID='" + SqlValue(dr["FCUSTOMERID"]) + "' or a.FWAYBILLID::text in(select FCOMBINENO from T_SAL_WAYBILL t0 where FCOMBINENO<>'' and  t0.FCUSTOMERID='" + SqlValue(dr["FCUSTOMERID"]) + "') )";
                }
            }
            // The first five columns count all groups and then groups by father status. DFK finds
            // groups awaiting payment. Child fee rows are summed per combine number and payment
            // status: two or more status groups give '部分付款', a single '已付款' group gives '已付款', and
            // anything else gives '待付款'. For example, '已付款' plus '待付款' counts as partial.
            // TOTALAMOUNT > 0 excludes groups with no fee rows, since their total is null.
            string sql = string.Format(@"
select (select count(1) from T_SAL_GROUPBUYING a  left join T_SAL_WAYBILL b on a.FWAYBILLID=b.FID  where 1=1 {0} ) qb,
(select count(1)   from T_SAL_GROUPBUYING a   left join T_SAL_WAYBILL b on a.FWAYBILLID=b.FID  where b.FSTATUS='待成团' {0} ) DKT,
(select count(1)  from T_SAL_GROUPBUYING a   left join T_SAL_WAYBILL b on a.FWAYBILLID=b.FID  where b.FSTATUS='待拣货' {0}) DJH,

(select count(1)  from T_SAL_GROUPBUYING a   left join T_SAL_WAYBILL b on a.FWAYBILLID=b.FID  where b.FSTATUS='待出货' {0}) DCH
,(select count(1)  from T_SAL_GROUPBUYING a   left join T_SAL_WAYBILL b on a.FWAYBILLID=b.FID  where b.FSTATUS='已出货' {0}) YCH
,(select count(1)  from T_SAL_GROUPBUYING a   left join T_SAL_WAYBILL b on a.FWAYBILLID=b.FID left join 
(select FCOMBINENO ZYD,sum(FTOTALAMOUNT) TOTALAMOUNT,case when count(FCOMBINENO)>1 then '部分付款' when count(FCOMBINENO)=1 and max(FPaymentStatus)='已付款' then '已付款' else '待付款' end FKZT  from (
select FCOMBINENO,tb2.FPaymentStatus,sum(ISNULL(tb2.FTOTALAMOUNT,0)) FTOTALAMOUNT from T_SAL_WAYBILL tb1 left join T_SAL_WAYBILL_FEE tb2 on tb1.FID=tb2.FWAYBILLID  where tb1.FCOMBINENO is not null 
and tb1.FCOMBINENO <>''  and tb2.FPaymentStatus in('待付款','已付款','待更新运费')  group by FCOMBINENO,tb2.FPaymentStatus  ) child 
group by FCOMBINENO ) f on f.ZYD=b.FID::text   where (FKZT in('待付款','部分付款') or FKZT is null  or  b.FSTATUS in('待付款','部分付款'))  and TOTALAMOUNT >0  {0}) DFK", where);

            // The single-row first table is returned as data.
            obj.data = SqlHelper.Query(sql).Tables[0];
            obj.code = HttpResponseCode.Success;
            return Json(obj);
        }

        /// <summary>
        /// 转义SQL字符串字面量中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlValue(object value)
        {
            // Doubles each single quote, so a'b becomes a''b, for use inside quoted SQL literals.
            // A null input returns null, which string concatenation and string.Format render as
            // empty.
            return value == null ? null : value.ToString().Replace("'", "''");
        }

    }
}
