/*
 * Places a courier order with ShunFeng and lists the orders that were accepted. ShunFengDownOrder
 * reads three rows from the submitted array: row 0 is the sender, row 1 holds the consignee and
 * waybill fields, and row 2 holds the goods and charges. It first stores the raw rows in
 * T_SAL_PLACEANORDERFORM and uses the new FID as the courier orderId. It then sends the order
 * through CallExpressService.DownOrder, and on success it creates a waybill. Finally it writes the
 * error code and the posted JSON back to the same row. GetShunFengPageList depends on that row: it
 * reads only rows coded S0000, deserializes their JSON and matches each ExpressNo against waybill
 * express records to get a status.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http.Formatting;
using System.Transactions;
using System.Web;
using System.Web.Http;
using log4net;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.AuthorToken;
using MIROVIA.Services.LY.DAL.callExpressRequest;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.DAL.ToolDAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.ShunFengModel;
using MIROVIA.Services.LY.Model.Ways.PP;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class ThirdPartyInterfacesController : ApiController
    {
        private readonly ILog logger = LogManager.GetLogger("logger");

        /// <summary>
        /// 顺丰预报
        /// </summary>
        [HttpPost]
        public void TestDownOrder()
        {
            // Sample of the JSON shape that PostShunFeng serializes to, with contactType 1 for the
            // sender and 2 for the receiver; the method returns without sending it.
            string json = "{\"InsuranceCost\":0.0,\"declaredValue\":0.0,\"rownumber\":0,\"total\":136.25,\"GoodsName\":null,\"weight\":0.0,\"WaybillFID\":null,\"Status\":null,\"sendStartTm0\":\"0001-01-01T00:00:00\",\"ExpressNo\":null,\"language\":null,\"orderId\":\"185\",\"customsInfo\":null,\"cargoDetails\":[{\"amount\":0.0,\"count\":0.0,\"currency\":null,\"goodPrepardNo\":null,\"hsCode\":null,\"name\":\"1\",\"productRecordNo\":null,\"sourceArea\":null,\"taxNo\":null,\"unit\":\"个\",\"weight\":1.0}],\"cargoDesc\":null,\"extraInfoList\":null,\"serviceList\":null,\"contactInfoList\":[{\"company\":null,\"address\":\"示例路1号示例小区1栋\",\"city\":\"\",\"contact\":\"ZhangSan\",\"contactType\":1,\"country\":\"CN\",\"county\":\"\",\"mobile\":\"13800000000\",\"postCode\":\"410000\",\"province\":\"湖南省\",\"tel\":\"13800000000\"},{\"company\":\"1\",\"address\":\"广东省示例市示例路1号示例仓库\",\"city\":null,\"contact\":\"小王\",\"contactType\":2,\"country\":\"CN\",\"county\":\"0\",\"mobile\":\"13900000000\",\"postCode\":\"523712\",\"province\":null,\"tel\":null}],\"monthlyCard\":\"0000000000\",\"payMethod\":2,\"expressTypeId\":2,\"parcelQty\":1,\"totalLength\":0,\"totalWidth\":0,\"totalHeight\":0,\"volume\":0,\"totalWeight\":0.0,\"totalNetWeight\":null,\"sendStartTm\":\"2023-11-13 02:0:00\",\"isDocall\":1,\"isSignBack\":0}";
        }
        /// <summary>
        /// 顺丰预报
        /// </summary>
        [HttpPost]
        public IHttpActionResult ShunFengDownOrder()
        {
            HttpResponseModel hm = new HttpResponseModel();
            // Starts as Fail, so every early return and every caught exception reports failure
            // unless a success branch overwrites it.
            hm.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                string result = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
                Conditions condition = Transformation.ToObject<Conditions>(result);
                // UrlDecode turns '+' into a space, so both are written back as %2B before the
                // token is checked.
                condition.Token = condition.Token.Replace("+", "%2B").Replace(" ", "%2B");
                // The request is rejected only when both the internal and the external session
                // checks fail.
                if (!CommonFunctionHelper.ValidSession(condition.Token, ref session) && !CommonFunctionHelper.ExternalValidSession(condition.Token, ref session))
                {
                    hm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hm);
                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
               string json = Transformation.ToJson1(condition.tjdsz提交的数组);
                DataTable dt = Transformation.ToTable(json);
                // The submitted array must produce at least three rows; fewer throws, and the
                // catch below reports the exception message.
                DataRow dr0 = dt.Rows[0];
                DataRow dr1 = dt.Rows[1];
                DataRow dr2 = dt.Rows[2];
                string InterfaceParams = Newtonsoft.Json.JsonConvert.SerializeObject(dt);
                // The raw rows are saved before calling the courier, so every attempt leaves a
                // record; RETURNING FID yields the id used as orderId and in the final update.
                string id = SqlHelper.Query(string.Format("INSERT INTO T_SAL_PLACEANORDERFORM(FPostJson,FCreater) VALUES('{0}',{1}) RETURNING FID;", InterfaceParams.Replace("'", "''"), session.UserId)).Tables[0].Rows[0][0].ToString();
                PostShunFeng psf = new PostShunFeng();
                // Express type 2, one parcel and isDocall 1 are fixed for every order; only
                // payMethod and the charges come from row 2.
                psf.expressTypeId = 2;
                psf.payMethod = Transformation.ToInt(dr2["payMethod"]);
                psf.monthlyCard = ConfigHelper.GetConfigValue("SFMonthlyNumber");
                psf.parcelQty = 1;
                var sendStartTm = dr2["expectationTime"].ToString();
                psf.sendStartTm = sendStartTm;
                psf.isDocall = 1;
                psf.total = Transformation.ToDecimal(dr2["total"]);
                psf.declaredValue = Transformation.ToDecimal(dr2["TotalDeclaredValue"]);
                psf.InsuranceCost = Transformation.ToDecimal(dr2["InsuranceCost"]);
                // Exactly one cargo line is sent, with amount and count 0, named and weighed from
                // row 2.
                List<CargoDetailsItem> cargoDetails = new List<CargoDetailsItem>();
                CargoDetailsItem cargoDetailsItem = new CargoDetailsItem();
                cargoDetailsItem.amount = 0;
                cargoDetailsItem.count = 0;
                cargoDetailsItem.name = dr2["GoodName"].ToString();
                cargoDetailsItem.weight = Transformation.ToDouble(dr2["weight"]);
                cargoDetailsItem.unit = "个";
                cargoDetails.Add(cargoDetailsItem);
                psf.cargoDetails = cargoDetails;
                psf.orderId = id;
                List<ContactInfoListItem> contactInfoList = new List<ContactInfoListItem>();
                //寄件人
                ContactInfoListItem item = new ContactInfoListItem();
                // Removes '?', '(' and ')' from the sender address, e.g. "Road (East)?" becomes
                // "Road East".
                item.address =dr0["Address"].ToString().Replace("?", "").Replace("(","").Replace(")", "");
                item.city = dr0["City"].ToString();
                item.contact = dr0["Contact"].ToString();
                item.contactType = 1;
                item.country = "CN";
                item.county = dr0["Area"].ToString();
                item.mobile = dr0["Phone"].ToString();
                item.postCode = dr0["PostCode"].ToString();
                item.province = dr0["State"].ToString();
                item.tel = dr0["Phone"].ToString();
                contactInfoList.Add(item);

                StockModel stockModel = new StockModel();
                stockModel.ForbidStatus = 0;
                // The receiver is the first stock returned by QueryStock with ForbidStatus 0; an
                // empty result throws here.
                stockModel = BaseDataDALHelper.QueryStock(stockModel, session)[0];
                //收件人
                item = new ContactInfoListItem();
                item.address =stockModel.Address.Replace("{ID转微信名}", "").Replace("?", "").Replace("(", "").Replace(")", "");
                // CompanyId is sent as the company and CountryId as the county, both as text.
                item.company = stockModel.CompanyId.ToString();
                item.contact = stockModel.Contact;
                item.contactType = 2;
                item.country = "CN";
                item.county = stockModel.CountryId.ToString();
                item.mobile = stockModel.Phone;
                item.postCode = stockModel.PostCode;
                contactInfoList.Add(item);
                psf.contactInfoList = contactInfoList;
                string jsonInfo1 = Newtonsoft.Json.JsonConvert.SerializeObject(psf);
                // The courier reply wraps its payload as a JSON string in apiResultData, so it is
                // deserialized a second time.
                ShunFengMsg res = Newtonsoft.Json.JsonConvert.DeserializeObject<ShunFengMsg>(CallExpressService.DownOrder("下订单", jsonInfo1));
                msgdata msgdata = Newtonsoft.Json.JsonConvert.DeserializeObject<msgdata>(res.apiResultData);
                // Only errorCode S0000 counts as an accepted order; any other code goes to the
                // failure branch and is logged.
                if ( msgdata != null && msgdata.errorCode == "S0000")
                {
                    //运单头
                    WayBillModel model = new WayBillModel();
                    // The waybill consignee comes from row 1, not from the stock record used as
                    // the courier receiver.
                    model.Consignees = dr1["Contact"].ToString();
                    model.ReceveCompany = dr1["ReceveCompany"].ToString();
                    model.State = dr1["State"].ToString();
                    model.City = dr1["City"].ToString();
                    model.Area = dr1["Area"].ToString();
                    model.Tel = dr1["Phone"].ToString();
                    model.PortId = Transformation.ToInt(dr1["CountryId"]);
                    model.Postcode = dr1["PostCode"].ToString();
                    model.Address = dr1["Address"].ToString().Replace("{ID转微信名}", "").Replace("?", "").Replace("(", "").Replace(")", "");
                    model.ShippingChannelId = Transformation.ToInt(dr2["ShippingChannelID"]);
                    model.Remarks = "";
                    model.GoodsNatureId = 4;
                    model.Weight = 0;
                    model.Marks = dr1["CustomerNumber"].ToString();
                    // Takes the first waybill number the courier returned as the express number.
                    model.ExpressNo = msgdata.msgData.waybillNoInfoList[0].waybillNo;
                    model.CustomerId = Transformation.ToInt(dr1["CustomerId"]);
                    model.OrderType = "一件直发";
                    model.CompanyId =Transformation.ToInt(dr1["CompanyId"]);
                    model.TotalDeclaredValue = Transformation.ToDecimal(dr2["TotalDeclaredValue"]);
                    model.InsuranceCost = Transformation.ToDecimal(dr2["InsuranceCost"]);
                    model.GoodsName = dr2["GoodName"].ToString();
                    int res1 = WayBillDALHelper.OneForDistribution(model, session);
                    // OneForDistribution returns -1 for a duplicate; the courier has already
                    // accepted the order at this point, but the response still reports failure.
                    if (res1== -1)
                    {
                        hm.code = HttpResponseCode.Fail;
                        hm.msg = "重复预报";
                    }
                    else
                    {
                        hm.code = HttpResponseCode.Success;
                        hm.msg = "下单成功！";
                    }
                    // ExpressNo, GoodsName and weight are added before re-serializing, because
                    // GetShunFengPageList reads these fields back from FPostJson.
                    psf.ExpressNo = model.ExpressNo;
                    psf.GoodsName= dr2["GoodName"].ToString();
                    psf.weight = Transformation.ToDouble(dr2["weight"]);
                    jsonInfo1 = Newtonsoft.Json.JsonConvert.SerializeObject(psf);

                }
                else
                {
                    hm.code = HttpResponseCode.Fail;
                    hm.msg = msgdata.errorMsg;
                    CommonController.WriteErroLog(session, "顺丰下单失败", "", false, msgdata.errorMsg);
                }
                // Runs for both outcomes; the stored FERRORCODE is what the list query filters on,
                // and FPostJson is replaced with the final order JSON.
                SqlHelper.ExecuteSQL("update  T_SAL_PLACEANORDERFORM set FERRORCODE='" + (msgdata.errorCode ?? "").Replace("'", "''") +"',FPostJson='"+ jsonInfo1.Replace("'", "''") + "' where fid="+id);
            }
            catch (Exception ex)
            {
                hm.msg = string.Format("操作失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "顺丰下单错误", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hm);
        }
        /// <summary>
        /// 顺丰预报查询
        /// </summary>
        [HttpPost]
        public IHttpActionResult GetShunFengPageList()
        {
            HttpResponseModel hm = new HttpResponseModel();
            hm.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                string result = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
                Conditions condition = Transformation.ToObject<Conditions>(result);
                condition.Token = condition.Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(condition.Token, ref session) && !CommonFunctionHelper.ExternalValidSession(condition.Token, ref session))
                {
                    hm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hm);
                }
              
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // The filter values come from row 0 of the front-end submission table.
                string json = Transformation.ToJson1(condition.qttjz前台提交值);
                DataTable odt = Transformation.ToTable(json);
                DataRow dr0=odt.Rows[0];
                int count = 0;
                // Loads every accepted order, newest FID first; all filtering and paging below
                // happens in memory.
                var dt = SqlHelper.Query("select * from T_SAL_PLACEANORDERFORM where 1=1 and FERRORCODE='S0000' order by FID desc").Tables[0];
                // The left joins give each waybill its express number and status, with nulls where
                // no express record exists.
                var  wsql = "select a.FID,c.FEXPRESSNO,c.FSTATUS from T_SAL_WAYBILL a left join T_SAL_WAYBILL_E b on a.FID=b.FWAYBILLID left join T_SAL_DELIVERYEXPRESS c on b.FEXPRESSID=c.FID";
                DataTable wdt= SqlHelper.Query(wsql).Tables[0];
                List<PostShunFeng> items = new List<PostShunFeng>();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                  string FPostJson=  dt.Rows[i]["FPostJson"].ToString();
                    PostShunFeng psf = Newtonsoft.Json.JsonConvert.DeserializeObject<PostShunFeng >(FPostJson);
                    // Orders whose express number matches no waybill row are skipped; when several
                    // rows match, the first is used.
                    DataRow[] rows = wdt.Select(" FEXPRESSNO='" + psf.ExpressNo + "' ");
                    if (rows.Count() == 0)
                    {
                        continue;
                    }
                    DataRow dr= rows[0];
                    psf.Status = dr["FSTATUS"].ToString();
                    psf.WaybillFID = dr["FID"].ToString();
                    // The stored send time text is parsed so the date range filter can compare
                    // dates.
                    psf.sendStartTm0 = Transformation.ToDate(psf.sendStartTm);
                    items.Add(psf);
                }
                var list = items.AsQueryable();
              
                #region 执行参数拼接
                string orderNo = "";
                if (odt.Columns.Contains("kddh") && !string.IsNullOrWhiteSpace(dr0["kddh"].ToString()))
                {
                    orderNo = dr0["kddh"].ToString();
                    // kddh matches any express number that contains it.
                    list = list.Where(a => a.ExpressNo.Contains(orderNo));
                }
                if (odt.Columns.Contains("zt") && !string.IsNullOrWhiteSpace(dr0["zt"].ToString()))
                {
                    // zt must equal the status exactly.
                    list = list.Where(a => a.Status== (dr0["zt"].ToString()));
                }

                // The range applies only when yyqjsj0 is set, and it includes both ends; yyqjsj1
                // is parsed without its own check.
                if (odt.Columns.Contains("yyqjsj0") && !string.IsNullOrWhiteSpace(dr0["yyqjsj0"].ToString()))
                {
                    DateTime startTm = Transformation.ToDate(dr0["yyqjsj0"]);
                    DateTime endTm = Transformation.ToDate(dr0["yyqjsj1"]);
                    list = list.Where(a => a.sendStartTm0 >= startTm && a.sendStartTm0 <= endTm);
                }
               
               
               
                #endregion
                // Total after filtering and before paging.
                count = list.Count();
                if (condition.page > 0 && condition.limit > 0)
                {
                    // Pages are 1-based, e.g. page 3 with limit 20 skips 40 and takes 20; paging
                    // is skipped when either value is 0 or less.
                    list = list.Skip((condition.page - 1) * condition.limit).Take(condition.limit);
                }
                int rownumber = 0;
                
                foreach (PostShunFeng item in list)
                {
                    rownumber++;
                    item.rownumber = rownumber;
                }
                hm.code = HttpResponseCode.Success;
                hm.msg = "";
                hm.data =list;
            }
            catch (Exception ex)
            {
                hm.msg = string.Format("操作失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "查询顺丰信息错误", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hm);
        }

    }
}
