/*
 * Serves the Web API actions for base data: warehouse addresses, channel numbers, cost channels,
 * menus, post and shortcut menus, shelves, company records and their extensions, warehouse
 * capacity, and a few lookups. Most actions follow one pattern. They create an HttpResponseModel
 * preset to Fail, check the posted Token through CommonFunctionHelper.ValidSession (which fills a
 * UserSession by ref), stamp creator or modifier fields from that session, call a
 * BaseDataDALHelper method, and set Success when that call returns true or returns data.
 * Exceptions are caught and turned into a msg on the still-failing response, so clients read
 * errors from code and msg rather than from the HTTP status. Several queries load the full list
 * and page it in memory, and some first take a company name from the request URL through
 * CommonCache.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.BD;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// Derives from ApiController, so Request, ControllerContext and Json&lt;T&gt; come from the
    /// Web API base. Each action builds its own UserSession, so no user state is kept on the
    /// controller between requests.
    /// </summary>
    public class BaseDataController : ApiController
    {
        /// <summary>
        /// log4net logger looked up by the name "logger", so its output goes wherever the log4net
        /// configuration routes that name. The error paths shown here write through
        /// CommonController.WriteErroLog instead.
        /// </summary>
        private readonly ILog logger = LogManager.GetLogger("logger");

        #region 临时处理的删除方法

        /// <summary>
        /// Reads the raw request body instead of using model binding, and returns void. The client
        /// therefore gets an empty response whether rows were deleted, the token was rejected or
        /// the id did not parse.
        /// </summary>
        [HttpPost]
        public void DeletePartition()
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            // The body is read synchronously through .Result and URL-decoded before it is parsed
            // as JSON into Conditions. Decoding turns any '+' in the payload into a space, which
            // is why the token is repaired next.
            var readStr = System.Web.HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);

            Conditions condition = Transformation.ToObject<Conditions>(readStr);
            // Both '+' and space are rewritten to "%2B", so a token whose '+' was lost to decoding
            // is put back into percent-encoded form before validation. For example, "ab+c" arrives
            // as "ab c" and becomes "ab%2Bc". A null Token throws here, and this action has no
            // try/catch.
            condition.Token = condition.Token.Replace("+", "%2B").Replace(" ", "%2B");
            // A rejected session ends the request at once, with no message and no deletion.
            if (!CommonFunctionHelper.ValidSession(condition.Token, ref userSession))
            {
                return;
            }
            long id;
            // ids is converted to a string and must parse as one long. A missing value becomes an
            // empty string, and a list such as "1,2" also fails TryParse; in both cases nothing is
            // deleted.
            if (!long.TryParse(Convert.ToString(condition.ids), out id))
            {
                return;
            }
            // Two delete statements go out as one batch: the support-info row with this id, then
            // the zone rows whose FZONEID points at it. The count returned by ExecuteSQL is stored
            // in i but does not affect the response.
            string strSql = "delete from T_BD_SUPPORTINFO where fid=" + id + ";";
            strSql = strSql + "delete from T_BD_ZONEINFO where FZONEID= " + id + ";";
            int i = SqlHelper.ExecuteSQL(strSql);
        }





        /// <summary>
        /// The simple-typed type parameter binds from the query string even on this POST. No token
        /// is checked before the query runs.
        /// </summary>
        [HttpPost]
        public IHttpActionResult GetCountry(string type)
        {

            var responseJson = new HttpResponseModel();

            // Holds an optional extra filter. It stays empty unless type matches, in which case it
            // must begin with " and" because it is appended after the WHERE clause.
            string str = "";
            if (type == "国家")
            {
                // When type equals the Chinese word for country, only rows with support-info type
                // number ZCGJ are kept. Any other value, including null, returns all non-forbidden
                // support-info rows.
                str += " and SupporInfoTypeNumber='ZCGJ'";
            }

            // Reads from the V_BD_SupportInfo view with ForbidStatus=0 and aliases Id as FID. The
            // conditional clause is concatenated after the spaces that follow that condition.
            string strSql1 = "select Id FID,Number,Name,Remarks,Seq,SupportInfoTypeId,SupporInfoTypeNumber,SupportInfoTypeName,ForbidStatus,ForbidderName,EName,Forbiddate,ModiferName,ModifyDate,CreaterName,CreateDate,CompanyId,CompanyName,IsDefault,Code " +
                            "from V_BD_SupportInfo   where ForbidStatus=0   " + str;

            // The first DataTable of the result set goes straight into data. code is not assigned
            // on this path, so it keeps whatever default HttpResponseModel gives it.
            responseJson.data = SqlHelper.Query(strSql1).Tables[0];

            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// GET action that builds a StockModel with a fixed token string and runs QueryStock on it.
        /// The response sent back is a new HttpResponseModel with no fields assigned, not
        /// QueryStock's result.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Test()
        {
            var responseJson = new HttpResponseModel();
            StockModel stockModel = new StockModel();
            stockModel.Token = "YOUR_SESSION_TOKEN";
            QueryStock(stockModel);
            return Json<HttpResponseModel>(responseJson);
        }


        #endregion

        #region 仓库地址
        /// <summary>
        /// 新增仓库地址
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddStock(StockModel stockModel)
        {
            var responseJson = new HttpResponseModel();
            // Preset to Fail so that an early return, a false result from the data layer or an
            // exception all leave the client with a failing code. Only the success branch changes
            // it.
            responseJson.code = HttpResponseCode.Fail;
            // Declared outside the try so the catch block can still pass it to the error log. It
            // stays empty if validation never ran or failed.
            UserSession userSession = new UserSession();
            try
            {
                // ValidSession both checks the token and fills userSession by ref. On false the
                // action returns the re-login message at once, and nothing is written.
                if (!CommonFunctionHelper.ValidSession(stockModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // The creator is taken from the session, replacing any CreaterId the client sent
                // in the body.
                stockModel.CreaterId = userSession.UserId;
                bool bl = BaseDataDALHelper.AddStock(stockModel);
                // A false return leaves code as Fail and msg empty, so the client sees a failure
                // with no reason text.
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "新增仓库地址成功！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = $"新增仓库地址失败：{ex.Message}！";
                // The client gets only ex.Message. The error log gets the session, the AddStock
                // type, the stock Name as key, and the full text from GetExceptionMessage.
                CommonController.WriteErroLog(userSession, ErrorLogType.AddStock, stockModel.Name, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json<HttpResponseModel>(responseJson);
        }
        /// <summary>
        /// 修改仓库信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyStock(StockModel stockModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(stockModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // The modifier comes from the session rather than the request body.
                stockModel.ModifierId = userSession.UserId;
                // ModifyDate is a string built by DateTime.Now.ToString(), so its format follows
                // the server's current culture and clock.
                stockModel.ModifyDate = DateTime.Now.ToString();
                bool bl = BaseDataDALHelper.ModifyStock(stockModel);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "修改仓库地址成功！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = $"修改仓库地址失败：{ex.Message}！";
                // Logged under the ModifyStock type with the stock Name as key, just as the add
                // action uses AddStock.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyStock, stockModel.Name, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json<HttpResponseModel>(responseJson);
        }
        /// <summary>
        /// 禁用/反禁用仓库信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult ForbiddenStock(ForbiddenModel forbiddenModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(forbiddenModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // The data layer receives the whole validated session next to the posted model.
                // Unlike the add and modify actions, a false result here sets an explicit failure
                // message.
                bool bl = BaseDataDALHelper.ForbiddenStock(userSession, forbiddenModel);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "操作成功！";
                }
                else
                {
                    responseJson.msg = "禁用/反禁用失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = $"禁用反禁用仓库地址：{ex.Message}！";
                // Reuses the ModifyStock log type with an empty key, because this action has no
                // stock name in hand.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyStock, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json<HttpResponseModel>(responseJson);
        }
        /// <summary>
        /// 查询仓库地址
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryStock(StockModel stockModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // The external session check runs first. If it passes, the caller's UserId is
                // copied into SaleerId on the filter model. If it fails, the internal ValidSession
                // is tried with the same ref session, and failing both returns the re-login
                // message.
                if (!CommonFunctionHelper.ExternalValidSession(stockModel.Token, ref userSession))
                {
                    if (!CommonFunctionHelper.ValidSession(stockModel.Token, ref userSession))
                    {
                        responseJson.msg = string.Format("身份识别错误，请重新登录！");
                        return Json<HttpResponseModel>(responseJson);
                    }
                }
                else
                {
                    // Only external callers get SaleerId set. Internal users keep whatever
                    // SaleerId the client posted.
                    stockModel.SaleerId = userSession.UserId.ToString();
                }
                // LoginCompany is replaced by the name CommonCache maps from the lower-cased
                // request URL. The scoping rule below therefore depends on the address called, not
                // only on the user.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // limitCompany is true for the first named company regardless of post. For the
                // other three named companies it is true unless the user's PostName equals the
                // administrator post name. Users of any other company are not limited.
                bool limitCompany = userSession.LoginCompany == "艾文娜"
                    || (userSession.LoginCompany == "集豹" && userSession.PostName != "管理员")
                    || (userSession.LoginCompany == "蓝翼" && userSession.PostName != "管理员")
                    || (userSession.LoginCompany == "大猫" && userSession.PostName != "管理员");
                // A limited user who sent no CompanyId, or one that is 0 or less, gets the
                // session's Company filled in; a positive value from the client is kept. For
                // example, null with session Company 7 becomes 7, while 12 stays 12. Unlimited
                // users keep whatever they sent.
                if (limitCompany && (!stockModel.CompanyId.HasValue || stockModel.CompanyId <= 0))
                {
                    stockModel.CompanyId = userSession.Company;
                }
                // The data layer gets both the filter and the session. The full list is returned
                // without paging, and count is not set.
                List<StockModel> stockList = BaseDataDALHelper.QueryStock(stockModel, userSession);
                responseJson.code = HttpResponseCode.Success;
                responseJson.data = stockList;
            }
            catch (Exception ex)
            {
                responseJson.msg = $"查询仓库地址异常：{ex.Message}！";
                // Logged under the QueryStock type with an empty key.
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryStock, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json<HttpResponseModel>(responseJson);
        }





        #endregion

        #region 渠道单号

        /// <summary>
        /// 新增渠道单号
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddChannelNo(ChannelNo channelNo)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(channelNo.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // The creator id comes from the session.
                channelNo.CreaterId = userSession.UserId;
                bool bl = BaseDataDALHelper.AddChannelNo(channelNo);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "新增渠道单号成功！";
                }
            }
            catch (Exception ex)
            {
                // Unlike the stock actions, channel-number errors are not written to the error
                // log; only the message reaches the client.
                responseJson.msg = $"新增渠道单号失败：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 导入渠道单号
        /// </summary>
        [HttpPost]
        public IHttpActionResult ImportChannelNo(ChannelNo channelNo)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(channelNo.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                channelNo.CreaterId = userSession.UserId;
                // Follows the AddChannelNo flow but calls the data layer's import method, and
                // reuses the same success and failure texts as the add action.
                bool bl = BaseDataDALHelper.ImportChannelNo(channelNo);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "新增渠道单号成功！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = $"新增渠道单号失败：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 查询渠道单号
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryChannelNo(V_ChannelNo channelNo)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(channelNo.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // The data layer gets only the filter model, and every matching row comes back.
                // Paging happens afterwards in memory.
                List<V_ChannelNo> channelNoList = BaseDataDALHelper.QueryChannelNo(channelNo);

                // Paging runs only when both page and limit are positive. Otherwise the whole list
                // is returned and count stays unset.
                if (channelNo.page > 0 && channelNo.limit > 0)
                {
                    // count is taken before slicing, so it reports the total number of matches
                    // rather than the size of the page.
                    responseJson.count = channelNoList.Count;
                    // page is 1-based. Page 3 with limit 20 skips 40 rows and takes rows 41 to 60.
                    // A page past the end yields an empty list, while count still gives the total.
                    channelNoList = channelNoList.Skip((channelNo.page - 1) * channelNo.limit).Take(channelNo.limit).ToList();

                }

                responseJson.code = HttpResponseCode.Success;
                responseJson.data = channelNoList;
            }
            catch (Exception ex)
            {
                responseJson.msg = $"查询渠道单号异常：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 删除渠道单号
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteChannelNo(ChannelNo channelNo)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(channelNo.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }

                // The posted model goes to the data layer as it is; which rows it identifies is
                // not checked here.
                bool bl = BaseDataDALHelper.DeleteChannelNo(channelNo);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "删除渠道单号成功！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = $"删除渠道单号异常：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        #endregion

        #region 成本渠道
        /// <summary>
        /// 查询成本渠道
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryChannelSupplier(ChannelSupplier channelSupplier)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(channelSupplier.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // Unlike QueryChannelNo, the data layer receives the validated session as well as
                // the filter.
                List<ChannelSupplier> channelSupplierList = BaseDataDALHelper.QueryChannelSupplier(channelSupplier, userSession);

                // Same in-memory paging as the other list queries: count is the total before
                // slicing, and page is 1-based.
                if (channelSupplier.page > 0 && channelSupplier.limit > 0)
                {
                    responseJson.count = channelSupplierList.Count;
                    channelSupplierList = channelSupplierList.Skip((channelSupplier.page - 1) * channelSupplier.limit).Take(channelSupplier.limit).ToList();
                }

                responseJson.code = HttpResponseCode.Success;
                responseJson.data = channelSupplierList;
            }
            catch (Exception ex)
            {
                // The raw exception message is returned with no prefix, and nothing is logged.
                responseJson.msg = string.Format(ex.Message);
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 查询成本渠道
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryChannelSupplierNew(ChannelSupplier channelSupplier)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(channelSupplier.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // Returns the ChannelSupplierDropDown projection from a separate data-layer
                // method, with the same session argument and the same optional paging.
                List<ChannelSupplierDropDown> channelSupplierDropDownList = BaseDataDALHelper.QueryChannelSupplierNew(channelSupplier, userSession);

                if (channelSupplier.page > 0 && channelSupplier.limit > 0)
                {
                    responseJson.count = channelSupplierDropDownList.Count;
                    channelSupplierDropDownList = channelSupplierDropDownList.Skip((channelSupplier.page - 1) * channelSupplier.limit).Take(channelSupplier.limit).ToList();
                }

                responseJson.code = HttpResponseCode.Success;
                responseJson.data = channelSupplierDropDownList;
            }
            catch (Exception ex)
            {
                responseJson.msg = string.Format(ex.Message);
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 查询成本渠道
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryChannelSupplier_Condition(ChannelSupplier channelSupplier)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // The check order is the reverse of QueryStock: the internal session comes first,
                // the external one is only a fallback, and neither path changes the filter model.
                if (!CommonFunctionHelper.ValidSession(channelSupplier.Token, ref userSession))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(channelSupplier.Token, ref userSession))
                    {
                        responseJson.msg = string.Format("身份识别错误，请重新登录！");
                        return Json<HttpResponseModel>(responseJson);
                    }
                }
                // The session passed here is whichever check succeeded, so external callers reach
                // the data layer with their external session.
                List<ChannelSupplier> channelSupplierList = BaseDataDALHelper.QueryChannelSupplier_Condition(channelSupplier, userSession);

                if (channelSupplier.page > 0 && channelSupplier.limit > 0)
                {
                    responseJson.count = channelSupplierList.Count;
                    channelSupplierList = channelSupplierList.Skip((channelSupplier.page - 1) * channelSupplier.limit).Take(channelSupplier.limit).ToList();
                }

                responseJson.code = HttpResponseCode.Success;
                responseJson.data = channelSupplierList;
            }
            catch (Exception ex)
            {
                responseJson.msg = string.Format(ex.Message);
            }
            return Json<HttpResponseModel>(responseJson);
        }


        /// <summary>
        /// 新增成本渠道
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddChannelSupplier(ChannelSupplier channelSupplier)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(channelSupplier.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // The creator comes from the session before the insert.
                channelSupplier.CreaterId = userSession.UserId;
                bool bl = BaseDataDALHelper.AddChannelSupplier(channelSupplier);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "添加成本渠道成功！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = string.Format(ex.Message);
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 修改成本渠道
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyChannelSupplier(ChannelSupplier channelSupplier)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(channelSupplier.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // The modifier id and a culture-formatted timestamp are stamped from the server
                // before the update.
                channelSupplier.ModifierId = userSession.UserId;
                channelSupplier.ModifyDate = DateTime.Now.ToString();
                bool bl = BaseDataDALHelper.ModifyChannelSupplier(channelSupplier);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "修改成本渠道成功！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = string.Format(ex.Message);
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 禁用/反禁用成本渠道信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult ForbiddenChannelSupplier(ForbiddenModel forbiddenModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(forbiddenModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // Gets the session and the toggle model. A false result gets the explicit failure
                // message, while an exception returns only its raw message.
                bool bl = BaseDataDALHelper.ForbiddenChannelSupplier(userSession, forbiddenModel);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "操作成功！";
                }
                else
                {
                    responseJson.msg = "禁用/反禁用失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = string.Format(ex.Message);
            }
            return Json<HttpResponseModel>(responseJson);
        }






        #endregion

        #region 权限菜单
        /// <summary>
        /// 查询菜单
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryMenu(MenuModel menuModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(menuModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // The data layer gets only the filter model; the session here only gates the call.
                List<MenuModel> menuList = BaseDataDALHelper.QueryMenu(menuModel);
                responseJson.code = HttpResponseCode.Success;
                responseJson.data = menuList;
            }
            catch (Exception ex)
            {
                responseJson.msg = $"查询菜单异常：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 新增菜单
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddMenu(MenuModel menuModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(menuModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // The creator id comes from the session.
                menuModel.CreaterId = userSession.UserId;
                bool bl = BaseDataDALHelper.AddMenu(menuModel);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "新增菜单成功！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = $"新增菜单失败：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 修改菜单
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyMenu(MenuModel menuModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(menuModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // The modifier id and the ModifyDate string are set on the server, overriding
                // client values.
                menuModel.ModifierId = userSession.UserId;
                menuModel.ModifyDate = DateTime.Now.ToString();
                bool bl = BaseDataDALHelper.ModifyMenu(menuModel);

                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "修改菜单成功！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = $"修改分区失败：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 删除菜单
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteMenu(MenuModel menuModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(menuModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // A false result sets an explicit failure message telling the user to contact the
                // administrator.
                bool bl = BaseDataDALHelper.DeleteMenu(menuModel);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "删除成功！";
                }
                else
                {
                    responseJson.msg = "删除失败，请联系管理员！";
                }
            }
            catch (Exception)
            {

            }
            // If DeleteMenu throws, the empty catch leaves code as Fail with no msg, so the client
            // gets a failure with no reason.
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 获取用户-菜单
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryUserMenu(SupportInfoModel user)
        {
            HttpResponseModel responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(user.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // The company lookup has its own try, so a failure there is ignored and
                // LoginCompany keeps whatever value the session already had. The menu query then
                // still runs.
                try
                {
                    userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                }
                catch { }

                List<MenuModel> menuList;
                // The user name is upper-cased and compared with "ADMINI". That account gets
                // QueryAdminMenu and everyone else QueryUserMenu. A null UserName throws here and
                // is reported through the outer catch.
                if (userSession.UserName.ToUpper() == "ADMINI")
                {
                    menuList = BaseDataDALHelper.QueryAdminMenu(userSession);
                }
                else
                {
                    menuList = BaseDataDALHelper.QueryUserMenu(userSession);
                }
                responseJson.code = HttpResponseCode.Success;
                responseJson.data = menuList;
            }
            catch (Exception ex)
            {
                responseJson.msg = $"查询菜单异常：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 获取岗位-菜单
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryPostMenu(SupportInfoModel post)
        {
            HttpResponseModel responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(post.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // The posted SupportInfoModel identifies the post, and both it and the session go
                // to the data layer.
                List<MenuModel> menuList = BaseDataDALHelper.QueryPostMenu(post, userSession);
                responseJson.code = HttpResponseCode.Success;
                responseJson.data = menuList;
            }
            catch (Exception ex)
            {
                responseJson.msg = $"查询菜单异常：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 保存岗位-菜单
        /// </summary>
        [HttpPost]
        public IHttpActionResult SavePostMenu(PostMenu postMenu)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(postMenu.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // Creator and CreateDate come from the server. CreateDate is a culture-formatted
                // string.
                postMenu.CreaterId = userSession.UserId;
                postMenu.CreateDate = DateTime.Now.ToString();
                bool bl = BaseDataDALHelper.SavePostMenu(postMenu);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "保存岗位-菜单成功！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = $"保存岗位-菜单失败：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 获取用户快捷菜单
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryShortcutMenu(SupportInfoModel post)
        {
            HttpResponseModel responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(post.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // Only the posted model is passed, not the session, so the data layer reads
                // whatever it identifies.
                List<MenuModel> menuList = BaseDataDALHelper.QueryShortcutMenu(post);
                responseJson.code = HttpResponseCode.Success;
                responseJson.data = menuList;
            }
            catch (Exception ex)
            {
                responseJson.msg = $"查询快捷菜单异常：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }


        /// <summary>
        /// 保存用户快捷菜单
        /// </summary>
        [HttpPost]
        public IHttpActionResult SaveShortcutMenu(PostMenu postMenu)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(postMenu.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // Stamped the same way as SavePostMenu before the shortcut save.
                postMenu.CreaterId = userSession.UserId;
                postMenu.CreateDate = DateTime.Now.ToString();
                bool bl = BaseDataDALHelper.SaveShortcutMenu(postMenu);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "保存快捷菜单成功！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = $"保存快捷菜单失败：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }


        #endregion

        #region 货架

        /// <summary>
        /// 批量添加货架
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchAddShelf(BatchShelfModel batchShelfModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchShelfModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                batchShelfModel.CreaterId = userSession.UserId;
                // The creator id comes from the session before the batch insert.
                bool b1 = BaseDataDALHelper.BatchAddShelf(batchShelfModel);
                if (b1)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "添加货架号成功！";
                }
            }
            catch (Exception ex)
            {
                // An error whose message contains the Chinese word for "duplicate" is replaced by
                // a fixed duplicate-position message. Any other error text is passed through. The
                // match depends on the wording of the message from the data layer or database.
                if (ex.Message.Contains("重复"))
                {
                    responseJson.msg = string.Format($"添加货架号失败，位置号重复，请检查！");
                }
                else
                {
                    responseJson.msg = $"添加货架号失败，原因是：{ex.Message}！";
                }
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 单个添加货架
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddShelf(BatchShelfModel batchShelfModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchShelfModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                batchShelfModel.CreaterId = userSession.UserId;
                // Adding a single shelf binds the same BatchShelfModel as the batch action but
                // calls the data layer's single-add method; duplicate errors are handled the same
                // way.
                bool bl = BaseDataDALHelper.AddShelf(batchShelfModel);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "添加货架号成功！";
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("重复"))
                {
                    responseJson.msg = string.Format($"添加货架号失败，位置号重复，请检查！");
                }
                else
                {
                    responseJson.msg = $"添加货架号失败，原因是：{ex.Message}！";
                }
            }
            return Json<HttpResponseModel>(responseJson);
        }


        /// <summary>
        /// 查询货架
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryShelf(V_ShelfModel v_ShelfModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_ShelfModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // The full shelf list is loaded from the filter and then optionally paged in
                // memory.
                List<V_ShelfModel> shelfList = BaseDataDALHelper.QueryShelf(v_ShelfModel);
                if (v_ShelfModel.page > 0 && v_ShelfModel.limit > 0)
                {
                    responseJson.count = shelfList.Count;
                    // For example, page 2 with limit 50 returns items 51 to 100, while count keeps
                    // the full total.
                    shelfList = shelfList.Skip((v_ShelfModel.page - 1) * v_ShelfModel.limit).Take(v_ShelfModel.limit).ToList();

                }
                responseJson.code = HttpResponseCode.Success;
                responseJson.data = shelfList;
            }
            catch (Exception ex)
            {
                responseJson.msg = $"查询货架异常：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 批量删除货架
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteShelf(BatchShelfDelete batchShelfDelete)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchShelfDelete.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // The BatchShelfDelete model goes over whole. A false result leaves msg empty.
                bool b1 = BaseDataDALHelper.DeleteShelf(batchShelfDelete);
                if (b1)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "删除货架号成功！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = $"删除货架号失败：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 修改货架
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyShelf(ShelfModel shelfModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(shelfModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // The modifier id and a culture-formatted ModifyDate are set before the update.
                shelfModel.ModifierId = userSession.UserId;
                shelfModel.ModifyDate = DateTime.Now.ToString();
                bool bl = BaseDataDALHelper.ModifyShelf(shelfModel);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "修改货架成功！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = $"修改货架失败：{ex.Message}！";
                // Logged under the ModifyShelf type with the shelf's Location as key.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyShelf, shelfModel.Location, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json<HttpResponseModel>(responseJson);
        }

        #endregion

        #region 公司信息

        /// <summary>
        /// 新增公司信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddCompany(CompanyInfoModel companyInfoModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(companyInfoModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                companyInfoModel.CreaterId = userSession.UserId;
                // LoginCompany is taken from the URL before AddCompany, so the session passed to
                // the data layer carries the URL-derived company name.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool bl = BaseDataDALHelper.AddCompany(userSession, companyInfoModel);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "新增公司信息成功！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = $"新增公司信息失败：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 修改公司信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyCompany(CompanyInfoModel companyInfoModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(companyInfoModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                companyInfoModel.ModifierId = userSession.UserId;
                companyInfoModel.ModifyDate = DateTime.Now.ToString();
                // Unlike AddCompany, LoginCompany is not refreshed from the URL here, so the data
                // layer sees whatever company name the session already held.
                bool bl = BaseDataDALHelper.ModifyCompany(userSession, companyInfoModel);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "修改公司信息成功！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = $"修改公司信息失败：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 立刻公司资料
        /// </summary>
        [HttpPost]
        public IHttpActionResult CreateOrUpdateCompanyExtend(CompanyExtendModel data)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(data.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // LoginCompany is set from the URL, but only the posted model is handed to
                // CreateOrUpdateCompanyExtend.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool bl = BaseDataDALHelper.CreateOrUpdateCompanyExtend(data);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "修改公司扩展信息成功！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = $"新增公司信息失败：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 查询公司资料
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryCompanyExtend(V_CompanyExtendModel data)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(data.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // Whatever the data layer returns for the filter is placed in data without paging.
                var v_CompanyExtendModel = BaseDataDALHelper.QueryCompanyExtend(data);
                responseJson.code = HttpResponseCode.Success;
                responseJson.data = v_CompanyExtendModel;
            }
            catch (Exception ex)
            {
                responseJson.msg = $"新增公司信息失败：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 查询公司信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryCompany(V_CompanyInfoModel v_CompanyInfoModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                List<V_CompanyInfoModel> companyInfoList = new List<V_CompanyInfoModel>();
                // Either session check may succeed. Unlike most actions, failing both does not
                // reject the request; it falls through to an unscoped query.
                if (CommonFunctionHelper.ValidSession(v_CompanyInfoModel.Token, ref userSession) || CommonFunctionHelper.ExternalValidSession(v_CompanyInfoModel.Token, ref userSession))
                {
                    //查询全部
                    if (v_CompanyInfoModel.FormNO == "All")
                    {
                        // A FormNO of "All" asks for every company: null goes in place of the
                        // session, so no user scoping is applied.
                        companyInfoList = BaseDataDALHelper.QueryCompany(v_CompanyInfoModel, null);
                    }
                    else
                    {
                        // The order matters: the URL-derived company name is set first, then
                        // GetAllCompanyId updates the same session by ref, and only then is the
                        // scoped query run with it.
                        userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                        UserDALHelper.GetAllCompanyId(ref userSession);
                        companyInfoList = BaseDataDALHelper.QueryCompany(v_CompanyInfoModel, userSession);
                    }
                }
                else
                {
                    // Without a valid token the query still runs, with a null session, the same as
                    // the "All" case.
                    companyInfoList = BaseDataDALHelper.QueryCompany(v_CompanyInfoModel, null);
                }
                responseJson.code = HttpResponseCode.Success;
                responseJson.data = companyInfoList;
            }
            catch (Exception ex)
            {
                responseJson.msg = $"查询公司信息异常：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 禁用/反禁用公司信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult ForbiddenCompany(ForbiddenModel forbiddenModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(forbiddenModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // The session and toggle model go to the data layer. A false result gets the
                // explicit failure message.
                bool bl = BaseDataDALHelper.ForbiddenCompany(userSession, forbiddenModel);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "操作成功！";
                }
                else
                {
                    responseJson.msg = "禁用/反禁用失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = string.Format(ex.Message);
            }
            return Json<HttpResponseModel>(responseJson);
        }
        /// <summary>
        /// 查询登录用户的公司信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryCompanyByLoginUser(V_CompanyDropDownInfoModel v_CompanyInfoModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_CompanyInfoModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // Only the session is passed; the posted model serves to carry the token.
                List<V_CompanyDropDownInfoModel> companyInfoList = BaseDataDALHelper.QueryCompanyByLoginUser(userSession);
                responseJson.code = HttpResponseCode.Success;
                responseJson.data = companyInfoList;
            }
            catch (Exception ex)
            {
                responseJson.msg = $"查询登录用户公司信息异常：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 查询登录用户的目的港/国家
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryCountryByLoginUser(SupportInfoModel supportInfoModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(supportInfoModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // Like the company lookup, the result depends only on the validated session.
                List<SupportInfoDropDownModel> supporList = BaseDataDALHelper.QueryCountryByLoginUser(userSession);
                responseJson.code = HttpResponseCode.Success;
                responseJson.data = supporList;
            }
            catch (Exception ex)
            {
                responseJson.msg = $"查询登录用户目的港/国家信息异常：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        #endregion

        #region 库区容量分配
        /// <summary>
        /// 查询仓库容量分配
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryWarehouseCapacity(WarehouseCapacityModel warehouseCapacityModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(warehouseCapacityModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // null is passed for the session argument, so the data layer filters by the model
                // alone.
                List<V_WarehouseCapacityModel> warehouseCapacityList = BaseDataDALHelper.QueryWarehouseCapacity(warehouseCapacityModel, null);
                // Paging follows the same 1-based rule, and count is the unsliced total.
                if (warehouseCapacityModel.page > 0 && warehouseCapacityModel.limit > 0)
                {
                    responseJson.count = warehouseCapacityList.Count;
                    warehouseCapacityList = warehouseCapacityList.Skip((warehouseCapacityModel.page - 1) * warehouseCapacityModel.limit).Take(warehouseCapacityModel.limit).ToList();

                }
                responseJson.code = HttpResponseCode.Success;
                responseJson.data = warehouseCapacityList;
            }
            catch (Exception ex)
            {
                responseJson.msg = $"查询库区容量分配：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 新增库区容量
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddWarehouseCapacity(WarehouseCapacityModel warehouseCapacityModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(warehouseCapacityModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // The creator id comes from the session, and the session itself is also passed to
                // the data layer.
                warehouseCapacityModel.CreaterId = userSession.UserId;
                bool bl = BaseDataDALHelper.AddWarehouseCapacity(userSession, warehouseCapacityModel);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "新增库区容量成功！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = $"新增库区容量失败：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 修改库区容量分配
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyWarehouseCapacity(WarehouseCapacityModel warehouseCapacityModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(warehouseCapacityModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // This model spells the field ModifierID, and it is set together with a
                // culture-formatted ModifyDate.
                warehouseCapacityModel.ModifierID = userSession.UserId;
                warehouseCapacityModel.ModifyDate = DateTime.Now.ToString();
                bool bl = BaseDataDALHelper.ModifyWarehouseCapacity(userSession, warehouseCapacityModel);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "修改库区容量信息成功！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = $"修改库区容量信息失败：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 删除库区容量
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteWarehouseCapacity(WarehouseCapacityModel warehouseCapacityModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(warehouseCapacityModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // Deletion is driven by the posted model alone. A false result leaves msg empty.
                bool bl = BaseDataDALHelper.DeleteWarehouseCapacity(warehouseCapacityModel);
                if (bl)
                {
                    responseJson.code = HttpResponseCode.Success;
                    responseJson.msg = "删除删除库区容量成功！";
                }
            }
            catch (Exception ex)
            {
                responseJson.msg = $"删除删除库区容量异常：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }

        /// <summary>
        /// 刷新现有库区容量
        /// </summary>
        [HttpPost]
        public IHttpActionResult RefreshWarehouseCapacity(WarehouseCapacityModel warehouseCapacityModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(warehouseCapacityModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // Like the query action it passes null for the session, but the refreshed list is
                // returned in full with no paging.
                List<V_WarehouseCapacityModel> warehouseCapacityList = BaseDataDALHelper.RefreshWarehouseCapacity(warehouseCapacityModel, null);
                responseJson.code = HttpResponseCode.Success;
                responseJson.data = warehouseCapacityList;
            }
            catch (Exception ex)
            {
                responseJson.msg = $"刷新现有库区容量：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }


        #endregion

        #region 从货架管理查询库区代码
        /// <summary>
        /// 从货架管理查询库区代码
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryAreaCodeInShelf(BaseModel baseModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(baseModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // The result is a plain list of area-code strings.
                List<string> shelfList = BaseDataDALHelper.QueryAreaCodeInShelf(baseModel);
                responseJson.code = HttpResponseCode.Success;
                responseJson.data = shelfList;
            }
            catch (Exception ex)
            {
                responseJson.msg = $"从货架管理查询库区代码：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }
        #endregion

        #region 仓库容量-推荐分配
        /// <summary>
        /// 查询待推荐库区
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryRecommendWarehouseCapacity(CustomerModel customerModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(customerModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // customerId holds either the numeric Id or the Number. A positive Id wins,
                // otherwise a non-blank Number is used, otherwise it stays empty. For example, Id
                // 0 with Number "C001" gives "C001", and Id 15 gives "15" even when Number is set.
                string customerId = "";
                if (customerModel != null)
                {
                    if (customerModel.Id > 0)
                    {
                        customerId = customerModel.Id.ToString() ?? "";
                    }
                    else if(!string.IsNullOrWhiteSpace(customerModel.Number))
                    {
                        customerId = customerModel.Number;
                    }
                }
                List<V_WarehouseCapacityModel> shelfList = null;
                // The data layer receives only that string, so an empty one is what it gets when
                // the client identified no customer.
                shelfList = BaseDataDALHelper.QueryRecommendWarehouseCapacity(customerId);
                responseJson.code = HttpResponseCode.Success;
                responseJson.data = shelfList;
            }
            catch (Exception ex)
            {
                responseJson.msg = $"获取待推荐库区失败：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }
        #endregion

        #region 获取阿里云token
        /// <summary>
        /// 获取阿里云token
        /// </summary>
        [HttpPost]
        public IHttpActionResult GetAliyunToken(BaseModel baseModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(baseModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // Nothing from the request goes to the data layer; the token check only gates
                // access to what GetAliyunToken returns.
                var data = BaseDataDALHelper.GetAliyunToken();
                responseJson.code = HttpResponseCode.Success;
                responseJson.data = data;
            }
            catch (Exception ex)
            {
                responseJson.msg = $"获取Token失败：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }
        #endregion

        #region 
        /// <summary>
        /// 查询分派状态
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryAllocation(BaseModel baseModel)
        {
            var responseJson = new HttpResponseModel();
            responseJson.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(baseModel.Token, ref userSession))
                {
                    responseJson.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseJson);
                }
                // Only Keywords from the model is passed to the data layer. The failure text is
                // the same as the token action's.
                var data = BaseDataDALHelper.QueryAllocation(baseModel.Keywords);
                responseJson.code = HttpResponseCode.Success;
                responseJson.data = data;
            }
            catch (Exception ex)
            {
                responseJson.msg = $"获取Token失败：{ex.Message}！";
            }
            return Json<HttpResponseModel>(responseJson);
        }
        #endregion

    }
}
