/*
 * Exposes HTTP POST actions for container totals, customs forms, container tracks, bags, shipping
 * orders, suppliers and payment requests. Every action starts with a HttpResponseModel set to
 * Fail, checks the caller's token and returns that model as JSON. The first three actions bind a
 * typed model, wrap their work in try/catch and hand the real work to ContainerDALHelper. The rest
 * read the raw request body, URL-decode it into a Conditions object, and build SQL text that
 * SqlHelper.ExecuteSQL runs as one batch. Those actions report Success only when ExecuteSQL
 * returns a count above zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.UI;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;


namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class ContainerController : ApiController
    {
        /// <summary>
        /// 柜子合计行查询
        /// </summary>
        /// <param name="v_WayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryContainerGross(ContainerGrossModel v_WayBillModel)
        {
            // Fail is the default, so any path that never reaches the success assignments reports
            // failure.
            HttpResponseModel commonJsonResult = new HttpResponseModel();
            commonJsonResult.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // ValidSession is tried first and ExternalValidSession is the fallback; the
                // request is refused only if both reject the token.
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out userSession))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, out userSession))
                    {
                        commonJsonResult.msg = string.Format("身份识别错误，请重新登录！");
                        return Json<HttpResponseModel>(commonJsonResult);
                    }
                }

                int Count = 0;
                // Count comes back from the DAL and is passed to the caller unchanged, while the
                // rows themselves are paged below in memory.
                List<ContainerGrossModel> data = ContainerDALHelper.QueryContainerGross(v_WayBillModel, out Count);
                // Rows are grouped by INSIDENO before paging, so each group's first row and AMOUNT
                // total include rows that fall on other pages. A non-numeric AMOUNT makes
                // double.Parse throw, and so does a null INSIDENO key in ToDictionary; both end in
                // the catch block.
                var groupedResults = data.GroupBy(s => s.INSIDENO).ToDictionary(g => g.Key, g => new { First = g.FirstOrDefault(), Total = g.Sum(s => double.Parse(s.AMOUNT)) });
                // page is 1-based: with limit 20 and page 3 this skips 40 rows and takes 20.
                data = data.Skip(v_WayBillModel.limit * (v_WayBillModel.page - 1)).Take(v_WayBillModel.limit).ToList();
                data.ForEach(item =>
                {
                    // This anonymous instance has the same shape as the dictionary values, which
                    // lets the compiler type the out variable; TryGetValue then overwrites it.
                    var result = new { First = item, Total = 0.0 };
                    if (groupedResults.TryGetValue(item.INSIDENO, out result) && result.First != null)
                    {
                        // Gross is the group's first ACTUALPAYMENT minus the group's summed
                        // AMOUNT. For example, ACTUALPAYMENT "1000" with AMOUNTs 300 and 200 gives
                        // "500", and every row with that INSIDENO gets the same value.
                        item.Gross = (double.Parse(result.First.ACTUALPAYMENT) - result.Total).ToString();
                    }
                });

                commonJsonResult.count = Count;
                commonJsonResult.code = HttpResponseCode.Success;
                commonJsonResult.data = data;
            }
            catch (Exception er)
            {
                // The exception text is returned to the caller and also logged under the
                // QueryWayBill log type.
                commonJsonResult.msg = string.Format("查询信息失败：{0}！", er.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(er));
            }
            return Json<HttpResponseModel>(commonJsonResult);
        }



        /// <summary>
        /// 柜子报关
        /// </summary>
        /// <param name="containerModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CustomsClearanceForm(ContainerModel containerModel)
        {
            HttpResponseModel commonJsonResult = new HttpResponseModel();
            commonJsonResult.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // Unlike the other actions, there is no ExternalValidSession fallback here.
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, out userSession))
                {
                    commonJsonResult.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(commonJsonResult);
                }
                // LoginCompany is replaced with a name looked up from the lowercased request URL,
                // so the branch below depends on the URL used and not on the stored session.
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                string result = "";
                // This is a substring test on the literal list, so a LoginCompany of "ELROREL" or
                // "泛亚" both select the _WQ variant. A null LoginCompany makes Contains throw,
                // which is caught below.
                if ("ELROREL,泛亚".Contains(userSession.LoginCompany))
                {
                    result = ContainerDALHelper.CustomsClearanceForm_WQ(userSession, containerModel);
                }
                else if ("顺意达".Contains(userSession.LoginCompany))
                {
                    result = ContainerDALHelper.CustomsClearanceForm_GALDEVEL(userSession, containerModel);
                }
                else
                {
                    result = ContainerDALHelper.CustomsClearanceForm(userSession, containerModel);
                }
                // The DAL returns a message. Non-blank text means success and becomes msg; blank
                // text leaves Fail with no message.
                if (!string.IsNullOrWhiteSpace(result))
                {
                    commonJsonResult.code = HttpResponseCode.Success;
                    commonJsonResult.msg = result;
                }
            }
            catch (Exception er)
            {
                commonJsonResult.msg = string.Format("{0}！", er.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(er));
            }
            return Json<HttpResponseModel>(commonJsonResult);
        }


        /// <summary>
        /// 柜子批量添加轨迹
        /// </summary>
        /// <param name="supportTrackModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BacthAddContainerTrack(SupportTrackModel supportTrackModel)
        {
            HttpResponseModel commonJsonResult = new HttpResponseModel();
            commonJsonResult.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(supportTrackModel.Token, out userSession))
                {
                    commonJsonResult.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(commonJsonResult);
                }
                // The creator is stamped from the session before the model reaches the DAL.
                supportTrackModel.CreaterId = userSession.UserId;
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                // A false result leaves Fail with msg unset, because only exceptions fill in an
                // error message.
                bool result = ContainerDALHelper.BacthAddContainerTrack(supportTrackModel, userSession);
                if (result)
                {
                    commonJsonResult.code = HttpResponseCode.Success;
                    commonJsonResult.msg = "柜子批量添加轨迹成功！";
                }
            }
            catch (Exception er)
            {
                commonJsonResult.msg = string.Format("柜子添加轨迹失败：{0}！", er.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(er));
            }
            return Json<HttpResponseModel>(commonJsonResult);
        }


        #region 出货

        /// <summary>
        /// 删除袋子
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BagDel()
        {
            HttpResponseModel commonJsonResult = new HttpResponseModel();
            commonJsonResult.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            // The body is read synchronously through .Result and URL-decoded as a whole. These
            // raw-body actions have no try/catch, so a body that fails to deserialize or has no
            // Token throws out of the action instead of returning JSON.
            string conditions = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            var m = Transformation.ToObject<DAL.ToolClass.Conditions>(conditions);
            // UrlDecode turns '+' into spaces, so both '+' and spaces are rewritten to "%2B"
            // before the token is checked.
            m.Token = m.Token.Replace("+", "%2B").Replace(" ", "%2B");

            if (!CommonFunctionHelper.ValidSession(m.Token, out userSession))
            {
                if (!CommonFunctionHelper.ExternalValidSession(m.Token, out userSession))
                {
                    commonJsonResult.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(commonJsonResult);
                }
            }
            long id;
            // ids must parse as a long, so only a number is ever concatenated into the delete
            // statements.
            if (!long.TryParse(Convert.ToString(m.ids), out id))
            {
                commonJsonResult.msg = "参数错误！";
                return Json<HttpResponseModel>(commonJsonResult);
            }
            // One batch removes the bag's detail rows, the bag header and its waybill links, all
            // keyed by the same id.
            var sql = " delete from T_SAL_BAG_T where FBAGID =" + id + ";";
            sql += "delete from T_SAL_BAG where FID =" + id + ";";
            sql += "delete from T_SAL_BAG_W where FBAGID =" + id + ";";
            int count = SqlHelper.ExecuteSQL(sql);
            if (count > 0)
            {
                commonJsonResult.msg = "操作成功";
                commonJsonResult.code = HttpResponseCode.Success;
            }
            return Json<HttpResponseModel>(commonJsonResult);
        }

        /// <summary>
        /// 添加编辑袋子
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BagAE()
        {
            HttpResponseModel commonJsonResult = new HttpResponseModel();
            commonJsonResult.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            string conditions = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            var m = Transformation.ToObject<DAL.ToolClass.Conditions>(conditions);
            m.Token = m.Token.Replace("+", "%2B").Replace(" ", "%2B");
            string message = null;

            if (!CommonFunctionHelper.ValidSession(m.Token, out userSession))
            {
                if (!CommonFunctionHelper.ExternalValidSession(m.Token, out userSession))
                {
                    commonJsonResult.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(commonJsonResult);
                }
            }
            // For LoginCompany "603" the wording switches to boxes; the status text here is also
            // the value compared against the stored bag status further down.
            var name = "袋子";
            var status = "装袋中";
            if (userSession.LoginCompany == "603")
            {
                name = "箱子";
                status = "装箱中";
            }
            // The first submitted array becomes a table aimed at T_SAL_BAG, and only its first row
            // is treated as the bag. An empty array makes Rows[0] throw.
            var table = Transformation.ToTable(Transformation.ToJson1(m.tjdsz提交的数组));
            table.TableName = "T_SAL_BAG";
            var bagRow = table.Rows[0];
            // Looks up bags that already use this FCODE, newest first, with quotes doubled inside
            // the literal.
            var dt = SqlHelper.SimpleSearch(table.TableName, " and FCODE='" + bagRow["FCODE"].ToString().Replace("'", "''") + "'", "*", " FID desc", "", "");
            // A clash counts only when the row carries an FID column left blank, meaning a new
            // bag. Rows with an FID go through as edits, and a table without an FID column skips
            // this check.
            if (dt.Rows.Count > 0 && table.Columns.Contains("FID") && string.IsNullOrWhiteSpace(bagRow["FID"].ToString()))
            {
                commonJsonResult.msg = "该" + name + "已存在";
                commonJsonResult.code = HttpResponseCode.Fail;
                return Json<HttpResponseModel>(commonJsonResult);
            }
            // The bag insert or update SQL comes first in the batch, so later statements in the
            // same batch can see the saved bag.
            string sql = SqlHelper.TurnBatchInserOrUpdateSql(table, ref message, "N", 0);

            //装货单
            if (m.tjdsz1提交的数组1 != null)
            {
                var table1 = Transformation.ToTable(Transformation.ToJson1(m.tjdsz1提交的数组1));
                if (table1.Rows.Count > 0)
                {
                    // Only the first loading-list row's FNUMBER is used.
                    var waybillNumbder = table1.Rows[0]["FNUMBER"].ToString().Replace("'", "''");
                    //检查运单的件数和重量
                    string waybillSql = "select FID,isnull(FQTY,0) FQTY,isnull(FWEIGHT,0) FWEIGHT from T_SAL_WAYBILL a where fnumber in('" + waybillNumbder + "') ";
                    var waybillRows = SqlHelper.Query(waybillSql).Tables[0].Rows;
                    // waybillRows[0] expects the waybill number to exist. A zero quantity or
                    // weight rejects the request before any SQL has been executed.
                    if (Transformation.ToInt(waybillRows[0]["FQTY"]) == 0 || Transformation.ToInt(waybillRows[0]["FWEIGHT"]) == 0)
                    {
                        commonJsonResult.msg = "运单的重量和件数需要大于0。";
                        commonJsonResult.code = HttpResponseCode.Fail;
                        return Json<HttpResponseModel>(commonJsonResult);
                    }
                    // When the bag's Type is "后台", no waybill link row is added.
                    if (table.Columns.Contains("Type") && table.Rows[0]["Type"].ToString() == "后台")
                    {

                    }
                    else
                    {
                        // The link picks the newest bag with this FCODE. Because it runs after the
                        // bag SQL in the same batch, a bag inserted by this request is the one
                        // that gets linked.
                        sql += "INSERT INTO T_SAL_BAG_W(FBAGID,FWAYBILLID) SELECT FID," + waybillRows[0]["FID"] + " FROM T_SAL_BAG WHERE FCODE='" + bagRow["FCODE"].ToString().Replace("'", "''") + "' ORDER BY FID DESC LIMIT 1;";
                    }

                    // The status compared is the bag's stored status read before this save, not
                    // the submitted one. A brand-new bag (no stored row) leaves the waybill status
                    // unchanged.
                    if (dt.Columns.Contains("FSTATUS") && dt.Rows.Count > 0)
                    {
                        // If the stored bag is still in its packing status, the waybill is marked
                        // "已出货"; any other stored status sets it to "待出货".
                        if (dt.Rows[0]["FSTATUS"].ToString() == status)
                        {
                            sql += " update T_SAL_WAYBILL set FSTATUS='已出货' where  fnumber in('" + waybillNumbder + "')";
                        }
                        else
                        {
                            sql += " update T_SAL_WAYBILL set FSTATUS='待出货' where  fnumber in('" + waybillNumbder + "')";
                        }
                    }
                }
            }
            // 执行SQL
            int success2 = SqlHelper.ExecuteSQL(sql);
            // ExecuteSQL runs the whole concatenated batch once, and its count alone decides the
            // reply.
            if (success2 > 0)
            {
                commonJsonResult.msg = "操作成功";
                commonJsonResult.code = HttpResponseCode.Success;
            }
            return Json<HttpResponseModel>(commonJsonResult);
        }






        /// <summary>
        /// 删除出货单
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ShippingDel()
        {
            HttpResponseModel commonJsonResult = new HttpResponseModel();
            commonJsonResult.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            string conditions = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            var m = Transformation.ToObject<DAL.ToolClass.Conditions>(conditions);
            m.Token = m.Token.Replace("+", "%2B").Replace(" ", "%2B");
            if (!CommonFunctionHelper.ValidSession(m.Token, out userSession))
            {
                if (!CommonFunctionHelper.ExternalValidSession(m.Token, out userSession))
                {
                    commonJsonResult.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(commonJsonResult);
                }
            }
            long id;
            if (!long.TryParse(Convert.ToString(m.ids), out id))
            {
                commonJsonResult.msg = "参数错误！";
                return Json<HttpResponseModel>(commonJsonResult);
            }
            // One batch removes the shipping order's detail rows, its header and its waybill
            // links, all by the same id.
            string sql = " delete from T_SAL_SHIPPING_T where FSHIPPINGID =" + id + ";";
            sql += "delete from T_SAL_SHIPPING where FID =" + id + ";";
            sql += "delete from T_SAL_SHIPPING_W where FSHIPPINGID =" + id + ";";
            // 执行SQL
            int count = SqlHelper.ExecuteSQL(sql);
            if (count > 0)
            {
                commonJsonResult.msg = "操作成功";
                commonJsonResult.code = HttpResponseCode.Success;
            }
            return Json<HttpResponseModel>(commonJsonResult);
        }


        /// <summary>
        /// 添加编辑出货单
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ShippingAE()
        {
            HttpResponseModel commonJsonResult = new HttpResponseModel();
            commonJsonResult.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            string conditions = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            var m = Transformation.ToObject<DAL.ToolClass.Conditions>(conditions);

            m.Token = m.Token.Replace("+", "%2B").Replace(" ", "%2B");
            string message = null;
            if (!CommonFunctionHelper.ValidSession(m.Token, out userSession))
            {
                if (!CommonFunctionHelper.ExternalValidSession(m.Token, out userSession))
                {
                    commonJsonResult.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(commonJsonResult);
                }
            }
            // Only the first row of the submitted array is treated as the shipping header.
            var table = Transformation.ToTable(Transformation.ToJson1(m.tjdsz提交的数组));
            table.TableName = "T_SAL_SHIPPING";
            var shippingRow = table.Rows[0];
            // Looks up existing shipping orders that use the same FAVIATIONMAINNO, with quotes
            // doubled inside the literal.
            var dt = SqlHelper.SimpleSearch(table.TableName, " and FAVIATIONMAINNO='" + shippingRow["FAVIATIONMAINNO"].ToString().Replace("'", "''") + "'", "*", " FID desc", "", "");
            // The duplicate rule applies only when the incoming row's FID is blank, that is, when
            // creating a new order.
            if (dt.Rows.Count > 0 && string.IsNullOrWhiteSpace(shippingRow["FID"].ToString()))
            {
                commonJsonResult.msg = "该航空主单号已存在";
                commonJsonResult.code = HttpResponseCode.Fail;
                return Json<HttpResponseModel>(commonJsonResult);
            }
            string sql = SqlHelper.TurnBatchInserOrUpdateSql(table, ref message, "N", 0);
            //d航空分运单
            if (m.tjdsz1提交的数组1 != null)
            {
                var table1 = Transformation.ToTable(Transformation.ToJson1(m.tjdsz1提交的数组1));
                // Sub-waybill rows are saved to T_SAL_WAYBILL_STATISTICS in the same batch, after
                // the header SQL.
                table1.TableName = "T_SAL_WAYBILL_STATISTICS";
                sql += SqlHelper.TurnBatchInserOrUpdateSql(table1, ref message, "N", 0);
                // Waybill statuses are touched only when the header table carries an FSTATUS
                // column.
                if (table.Columns.Contains("FSTATUS"))
                {
                    // The list starts with "0" so the IN clause is never empty. Rows with
                    // FWAYBILLID 12 and 15 give "0,12,15", and values that don't parse are
                    // skipped.
                    string inWayBillID = "0";
                    for (int i = 0; i < table1.Rows.Count; i++)
                    {
                        long wayBillId;
                        if (long.TryParse(Convert.ToString(table1.Rows[i]["FWAYBILLID"]), out wayBillId))
                        {
                            inWayBillID += "," + wayBillId;
                        }
                    }
                    // "未完成" sets the listed waybills to "待出货"; any other status sets them to
                    // "已出货".
                    if (table.Rows[0]["FSTATUS"].ToString() == "未完成")
                    {
                        sql += " update T_SAL_WAYBILL set FSTATUS='待出货' where fid in(" + inWayBillID + ")";
                    }
                    else
                    {
                        sql += " update T_SAL_WAYBILL set FSTATUS='已出货' where fid in(" + inWayBillID + ")";
                    }
                }
            }
            // 执行SQL
            int success = SqlHelper.ExecuteSQL(sql);
            if (success > 0)
            {
                commonJsonResult.msg = "操作成功";
                commonJsonResult.code = HttpResponseCode.Success;
            }
            return Json<HttpResponseModel>(commonJsonResult);
        }

        #endregion


        #region 应付账款
        /// 撤销审核
        /// 删除供应原
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeAudit()
        {
            HttpResponseModel commonJsonResult = new HttpResponseModel();
            commonJsonResult.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            string conditions = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            var m = Transformation.ToObject<DAL.ToolClass.Conditions>(conditions);
            m.Token = m.Token.Replace("+", "%2B").Replace(" ", "%2B");
            if (!CommonFunctionHelper.ValidSession(m.Token, out userSession))
            {
                if (!CommonFunctionHelper.ExternalValidSession(m.Token, out userSession))
                {
                    commonJsonResult.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(commonJsonResult);
                }
            }
            long id;
            if (!long.TryParse(Convert.ToString(m.ids), out id))
            {
                commonJsonResult.msg = "参数错误！";
                return Json<HttpResponseModel>(commonJsonResult);
            }
            // Fee rows pointing at this supplier have FSUPPLIERID reset to 0 before the
            // T_BD_SUPPLIER row is deleted, all in one batch.
            string sql = " update T_SAL_CONTAINER_FEE set FSUPPLIERID=0 where FSUPPLIERID=" + id + ";";
            sql += " delete from T_BD_SUPPLIER where fid=" + id + ";";
            // 执行SQL
            int count = SqlHelper.ExecuteSQL(sql);
            if (count > 0)
            {
                commonJsonResult.msg = "操作成功";
                commonJsonResult.code = HttpResponseCode.Success;
            }
            return Json<HttpResponseModel>(commonJsonResult);
        }


        /// 删除请款单
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeletePaymentRequest()
        {
            HttpResponseModel commonJsonResult = new HttpResponseModel();
            commonJsonResult.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            string conditions = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            var m = Transformation.ToObject<DAL.ToolClass.Conditions>(conditions);
            m.Token = m.Token.Replace("+", "%2B").Replace(" ", "%2B");
            if (!CommonFunctionHelper.ValidSession(m.Token, out userSession))
            {
                if (!CommonFunctionHelper.ExternalValidSession(m.Token, out userSession))
                {
                    commonJsonResult.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(commonJsonResult);
                }
            }
            long id;
            if (!long.TryParse(Convert.ToString(m.ids), out id))
            {
                commonJsonResult.msg = "参数错误！";
                return Json<HttpResponseModel>(commonJsonResult);
            }
            // Fee rows are detached by setting FPAYMENTREQUESTID to 0, and then the
            // T_BD_PAYMENTREQUEST row is deleted in the same batch.
            string sql = " update T_SAL_CONTAINER_FEE set FPAYMENTREQUESTID=0 where FPAYMENTREQUESTID=" + id + ";";
            sql += " delete from T_BD_PAYMENTREQUEST where FID=" + id + ";";
            int count = SqlHelper.ExecuteSQL(sql);
            if (count > 0)
            {
                commonJsonResult.msg = "操作成功";
                commonJsonResult.code = HttpResponseCode.Success;
            }
            return Json<HttpResponseModel>(commonJsonResult);
        }

        /// <summary>
        /// 保存请款单
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WriteOffAE()
        {
            HttpResponseModel commonJsonResult = new HttpResponseModel();
            commonJsonResult.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            string conditions = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            var m = Transformation.ToObject<DAL.ToolClass.Conditions>(conditions);
            m.Token = m.Token.Replace("+", "%2B").Replace(" ", "%2B");
            if (!CommonFunctionHelper.ValidSession(m.Token, out userSession))
            {
                if (!CommonFunctionHelper.ExternalValidSession(m.Token, out userSession))
                {
                    commonJsonResult.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(commonJsonResult);
                }
            }
            // The header row is written to T_BD_SUPPLIER, and the second array lists the fee rows
            // to attach by FEEID.
            var table = Transformation.ToTable(Transformation.ToJson1(m.tjdsz提交的数组));
            table.TableName = "T_BD_SUPPLIER";
            var table2 = Transformation.ToTable(Transformation.ToJson1(m.tjdsz0提交的数组0));
            // The IN list starts with "0" and adds each FEEID that parses, so FEEID 7 and 9 give
            // "0,7,9".
            string feeids = "0";
            for (int i = 0; i < table2.Rows.Count; i++)
            {
                long feeId;
                if (long.TryParse(table2.Rows[i]["FEEID"].ToString(), out feeId))
                {
                    feeids += "," + feeId;
                }
            }
            // The header's FID decides whether this is a new record (null or 0) or an update of an
            // existing one.
            int? have = Transformation.ToInt(table.Rows[0]["FID"]);
            string sql = "";
            // The string passed by ref receives the helper's message, but it is overwritten before
            // execution.
            string sql2 = SqlHelper.TurnBatchInserOrUpdateSql(table, ref sql, "N", 0);
            // For a new record, the insert runs right away with SELECT SCOPE_IDENTITY() appended
            // so that the new FID comes back. sql2 is then cleared so the insert is not run a
            // second time.
            if (!have.HasValue || have == 0)
            {
                sql2 += "SELECT SCOPE_IDENTITY();";
                have = Transformation.ToInt(SqlHelper.Query(sql2).Tables[0].Rows[0][0]);
                sql2 = "";
            }
            // The listed fees get FSUPPLIERID set to the saved FID, written as a quoted literal
            // such as '42'. For an existing record, the update SQL from sql2 runs in this same
            // batch.
            sql = sql2 + " update T_SAL_CONTAINER_FEE set FSUPPLIERID='" + have + "' where fid in(" + feeids + ")";
            // 执行SQL
            int count = SqlHelper.ExecuteSQL(sql);
            if (count > 0)
            {
                commonJsonResult.msg = "操作成功";
                commonJsonResult.code = HttpResponseCode.Success;
            }
            return Json<HttpResponseModel>(commonJsonResult);
        }
        #endregion
    }
}
