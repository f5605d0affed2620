/*
 * Exposes HTTP POST endpoints for staff accounts: three login variants, adding, editing and
 * deleting staff, password changes, toggling a staff lock state, staff and company queries, and a
 * forgot-password flow that sends a code by SMS. Every action starts with an HttpResponseModel
 * preset to Fail and sets Success only on its main path; exceptions are caught into the message
 * text, and twelve of the eighteen actions also write an error log. The login actions look up the
 * staff record through UserDALHelper and compare passwords. They then pick a company and a country
 * from comma-separated lists and return a UserSession, serialized to JSON and DES-encrypted, as a
 * token. The other actions hand the request's Token to CommonFunctionHelper.ValidSession, some
 * falling back to ExternalValidSession, to fill a UserSession before touching data. Each wrong
 * password raises a stored error count, and the account is locked once five misses in a row are
 * reached.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.BD;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// Every public action is a POST that returns its HttpResponseModel through Json, so success or
    /// failure is carried in the model's code and msg fields rather than in the HTTP status.
    /// </summary>
    public class UserController : ApiController

    {
        /// <summary>
        /// Named log4net logger shared by all instances of the controller; only InterfaceStaffLogin
        /// writes to it, and it logs a chosen subset of request fields that leaves out Pwd and
        /// Token.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger("logger");

        /// <summary>
        /// Lets a staff member sign in on behalf of the customer named by CustomerID. Staff
        /// credentials are checked against the staff record, but the returned data is the customer
        /// model, whose Token is built from a customer session and encrypted with the external key
        /// instead of the staff key.
        /// </summary>
        [HttpPost]
        public IHttpActionResult StaffLoginForWxCustomer([FromBody] StaffWXForCustomerModel staffModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            try
            {
                StaffModel model = new StaffModel();
                // The lookup key is WeiXinNo when it is supplied and the staff Name otherwise;
                // only one of the two is set on the query model, so a request carrying both is
                // matched by WeiXinNo alone.
                if (!string.IsNullOrWhiteSpace(staffModel.WeiXinNo))
                {
                    model.WeiXinNo = staffModel.WeiXinNo;
                }
                else
                {
                    model.Name = staffModel.Name;
                }

                // The query model carries IsLock "0" along with the key; a null result or a
                // non-positive Id is reported below with one message that covers both an unknown
                // account and a locked one.
                model.IsLock = "0";
                StaffModel ent = UserDALHelper.QueryStaffForLogin(model);

                // A 32-character Pwd is used unchanged as an already hashed value; any other
                // length is passed through MD5ToString first. For example, a client sending abc
                // gets it hashed here, while one sending a 32-character hash skips hashing. The
                // comparison that follows ignores case. A null Pwd throws at the Length check and
                // ends in the catch block's generic login error.
                string pwd = staffModel.Pwd.Length == 32 ? staffModel.Pwd : EncryDecryHelper.MD5ToString(staffModel.Pwd);
                if (ent == null || ent.Id <= 0)
                {
                    response.msg = string.Format("该用户名不存在或已被锁住，请联系管理员！");
                }
                else if (string.Compare(ent.Pwd, pwd, true) == 0)
                {
                    // The post name is moved out of the entity into post, so the entity written
                    // back by ModifyStaffForLogin below carries a null PostName.
                    string post = "";
                    if (!string.IsNullOrWhiteSpace(ent.PostName))
                    {
                        post = ent.PostName;
                        ent.PostName = null;
                    }
                    string NCompany = ent.NCompany;
                    long? company = 0;
                    string CompanySN = "";
                    string CompanyENSN = "";
                    // When NCompany is blank this whole block is skipped, so the response keeps
                    // its preset Fail code, no message is set, and neither the login time nor the
                    // operation log is written.
                    if (!string.IsNullOrWhiteSpace(NCompany))
                    {
                        UserSession session = new UserSession();
                        // The customer is loaded by the request's CustomerID; a null result
                        // throws, and the catch turns it into the generic login error with this
                        // text appended.
                        CustomerModel cusModel = CustomerDALHelper.QueryCustomer_StaffLogin(new CustomerModel() { CustomerId = staffModel.CustomerID });
                        if (cusModel == null)
                        {
                            throw new Exception(string.Format("客户ID:{0} 不存在或已禁用", staffModel.CustomerID));
                        }
                        // This session describes the customer, not the staff member: its user id
                        // and name come from the customer record, so the token acts for that
                        // customer.
                        session.UserId = Convert.ToInt32(cusModel.Id);
                        session.UserName = cusModel.Name;
                        session.LoginDate = Convert.ToDateTime(DateTime.Now);
                        session.Country = cusModel.Country;
                        string company1 = cusModel.Company;
                        long? customer = 0;
                        if (!string.IsNullOrWhiteSpace(company1))
                        {
                            // The customer's Company is a comma list, and its first entry becomes
                            // the session Company; for example, "12,40" gives 12. A non-numeric
                            // first entry makes Convert.ToInt64 throw into the catch.
                            customer = Convert.ToInt64(company1.Split(',').ToList().FirstOrDefault());
                        }
                        session.Company = customer;
                        // AllCompany keeps the customer's full company list, or "-1" when the
                        // customer has none.
                        session.AllCompany = string.IsNullOrWhiteSpace(company1) ? "-1" : company1;
                        // Country is overwritten with 0 after being copied from the customer a few
                        // lines up, so the token always carries 0 here.
                        session.Country = 0;
                        // The session JSON is DES-encrypted with LoginContextEncryKey.ExternalKey,
                        // not the Key used by StaffLogin, and is stored on the customer model that
                        // is returned as the response data.
                        cusModel.Token = EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(session), LoginContextEncryKey.ExternalKey);
                        // CompanyName on the returned customer is replaced by the SaleerName
                        // value.
                        cusModel.CompanyName = cusModel.SaleerName;
                        


                        // Example: NCompany "7" yields company 7, whose ShortName and
                        // CompanyEnName come from QueryCompany. If no company row matches,
                        // FirstOrDefault returns null and reading ShortName throws into the catch.
                        if (NCompany.Split(',').ToList().Count == 1)//操作人只归属一个公司
                        {
                            company = Convert.ToInt64((NCompany.Split(',').ToList().FirstOrDefault()));
                            V_CompanyInfoModel Cmodel = BaseDataDALHelper.QueryCompany(new V_CompanyInfoModel() { Id = company }).FirstOrDefault();
                            CompanySN = Cmodel.ShortName;
                            CompanyENSN = Cmodel.CompanyEnName;
                        }
                        else //操作人归属多个公司
                        {
                            // With several companies, the first company whose CompanyType is the
                            // literal 总公司 supplies the short and English names; it must exist, or
                            // the login fails with the thrown message.
                            V_CompanyInfoModel Cmodel1 = BaseDataDALHelper.QueryCompany(new V_CompanyInfoModel() { CompanyType = "总公司" }).FirstOrDefault();
                            if (Cmodel1 == null) { throw new Exception("请联系管理员设置员工的总公司"); }
                            CompanySN = Cmodel1.ShortName;
                            CompanyENSN = Cmodel1.CompanyEnName;

                            // If the staff member's CompanyName contains that company's short
                            // name, the chosen company is that company's Id; otherwise it is the
                            // first id in NCompany. Example: NCompany "3,5" and a CompanyName
                            // without the short name gives 3. A null CompanyName throws here.
                            if (ent.CompanyName.Contains(CompanySN))
                            {
                                company = Cmodel1.Id;//判断用户登陆时的公司名称是否包含总公司
                            }
                            else
                            {
                                company = Convert.ToInt64((NCompany.Split(',').ToList().FirstOrDefault()));
                            }

                        }

                        var ncountry = ent.Country;
                        long? country = 0;
                        if (!string.IsNullOrWhiteSpace(ncountry))
                        {
                            // Only the first entry of the staff member's comma-separated Country
                            // list is parsed; for example, "86,1" gives 86.
                            country = Convert.ToInt64(ncountry.Split(',').ToList().FirstOrDefault());
                        }
                        //修改员工最后登录时间
                        ent.ErrorCount = -1;
                        // With ErrorCount set to -1 just above, the failure branch later treats
                        // the stored value as 0, so a wrong password after this success starts
                        // again at 1 of 5. LastLoginDate is stored as text in the current
                        // culture's date format.
                        ent.LastLoginDate = DateTime.Now.ToString();
                        // A fixed LoginType literal marks this kind of login in both the staff
                        // record and the operation log below.
                        ent.LoginType = "员工登录客户小程序";
                        // The loaded entity is written back with the reset error count, the new
                        // login time, the LoginType and the PostName nulled above.
                        UserDALHelper.ModifyStaffForLogin(ent);
                        response.code = HttpResponseCode.Success;

                        // The data is the customer model carrying the freshly encrypted Token; msg
                        // is cleared so clients see no text on success.
                        response.data = cusModel;
                        response.msg = "";

                        // The operation log records the staff member's id as UserId and names both
                        // the staff member and the customer id in its contents.
                        CommonDALHelper.WriteOperateLog(new OperationLogModel() { UserId = ent.Id, BillId = 0, OperateDate = DateTime.Now.ToString(), OperateType = "员工登录客户小程序", Contents = string.Format("员工:{0}  用户:{1}", ent.Name, staffModel.CustomerID) });
                    }
                }
                else
                {
                    // For a wrong password, a fresh StaffModel carrying only Id, ErrorCount and,
                    // at the limit, IsLock is passed to ModifyStaffForLogin, not the loaded
                    // record.
                    StaffModel entity = new StaffModel();
                    entity.Id = ent.Id;
                    // A stored count of zero or below, including the -1 written on success, counts
                    // as 0. Example: stored 3 gives a new count of 4 and remainTimes 1; stored 4
                    // gives 5, remainTimes 0 and IsLock "1".
                    int count = Convert.ToInt32(ent.ErrorCount) > 0 ? Convert.ToInt32(ent.ErrorCount) : 0;
                    entity.ErrorCount = count + 1;
                    int remainTimes = 5 - Convert.ToInt32(entity.ErrorCount);
                    // At five or more errors the account is locked and remainTimes is held at 0,
                    // so the message never shows a negative number of tries.
                    if (remainTimes <= 0)
                    {
                        entity.IsLock = "1";
                        remainTimes = 0;
                    }
                    UserDALHelper.ModifyStaffForLogin(entity);
                    response.msg = string.Format("密码不对，您还有{0}次机会，否则账号将被锁住！", remainTimes);
                }

            }
            catch (Exception ex)
            {
                // The user sees the generic login error followed by the exception text. The error
                // log has no session yet, so it uses user id 0 and records WeiXinNo, or Name when
                // WeiXinNo is blank, as the identifier.
                response.msg = "登录异常，联系管理员！" + ex.Message;
                string strJson = staffModel.WeiXinNo;
                if (string.IsNullOrWhiteSpace(staffModel.WeiXinNo)) strJson = staffModel.Name;
                CommonController.WriteErroLog(new UserSession() { UserId = 0 }, ErrorLogType.Login, strJson, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        /// <summary>
        /// Deletes staff rows by id for any caller with a valid token. The ids field is a
        /// comma-separated list, and a reply of Success means at least one row was removed.
        /// </summary>
        [HttpPost]
        public IHttpActionResult BacthDelStaff([FromBody] StaffModel staffModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                // An invalid token returns at once with the identity error; the session filled
                // here is used only for the error log.
                if (!CommonFunctionHelper.ValidSession(staffModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                long idValue;
                // Each entry is trimmed and kept only if long.TryParse accepts it, then parsed and
                // formatted again, so only digits and an optional minus sign reach the SQL text.
                // Example: " 4, x,007" becomes the list 4 and 7. A null ids value is treated as an
                // empty string.
                var idList = (staffModel.ids ?? "").Split(',').Select(p => p.Trim()).Where(p => long.TryParse(p, out idValue)).Select(p => long.Parse(p).ToString()).ToList();
                // The filtered ids are joined into a literal IN list against the fid column of
                // T_BD_STAFF and run through SqlHelper.ExecuteSQL with no parameters.
                var strSql = "delete from T_BD_STAFF where fid in(" + string.Join(",", idList) + ")";
                // Zero affected rows leaves the response at Fail with no message; only a positive
                // count reports success.
                int m = SqlHelper.ExecuteSQL(strSql, null);
                if (m > 0)
                {

                    response.code = HttpResponseCode.Success;
                    response.msg = "删除成功！";
                }

            }
            catch (Exception ex)
            {
                response.msg = string.Format("删除员工：{0}！", ex.Message);
                // This error log passes a literal type string instead of an ErrorLogType value and
                // records the raw ids text as sent.
                CommonController.WriteErroLog(session, "删除员工", staffModel.ids, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        /// <summary>
        /// Main staff login for web and PDA clients. Non-web logins must send the current version;
        /// the subscription check runs before the staff lookup. The password is compared as sent,
        /// without hashing. On success data holds the encrypted session token and msg holds the
        /// post and company details.
        /// </summary>
        [HttpPost]
        public IHttpActionResult StaffLogin([FromBody] StaffModel staffModel)
        {

            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            // LoginCompany is resolved from the lowercased request URL through CommonCache; this
            // session feeds CheckCompanyPay, while the token itself is built later from session1.
            session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
            // Isfail stays true unless the expiry exception below is thrown. The catch uses it to
            // show that text on its own instead of behind the generic login-error prefix.
            bool Isfail = true;
            try
            {
                StaffModel model = new StaffModel();
                if (!string.IsNullOrWhiteSpace(staffModel.WeiXinNo))
                {
                    model.WeiXinNo = staffModel.WeiXinNo;
                }
                else
                {
                    model.Name = staffModel.Name;
                }

                model.IsLock = "0";
                // Any LoginType other than the literal 网页, including null, is treated as a PDA
                // login. It needs a support-info record of type BBH, and its Number must equal the
                // request's Version exactly, or login is refused.
                if (staffModel.LoginType != "网页")
                {
                    var PDA = CommonDALHelper.QuerySupportInfo(new SupportInfoModel { SupporInfoTypeNumber = "BBH" }).FirstOrDefault();
                    if (PDA == null) { throw new Exception("请先设置PDA的最新版本，再来登录PDA。"); }
                    if (PDA != null && PDA.Number != staffModel.Version) { throw new Exception(string.Format("最新PDA版本为{0},你登录的版本为{1},请更新PDA版本", PDA.Number, staffModel.Version)); }
                }
                // d defaults to 365, and any exception from CheckCompanyPay is swallowed, so a
                // failing check lets login continue as if expiry were far off.
                int d = 365;
                try
                {
                    d = UserDALHelper.CheckCompanyPay(session);
                }
                catch (Exception)
                {
                }
                // A result of -1 rejects the login as expired. Values from 1 to 29 are stored as
                // RemainDate. A value of 0, 30 or more, or the 365 default, continues without a
                // note.
                if (d == -1)
                {
                    Isfail = false;
                    throw new Exception("您的账户已到期。如需继续使用，请联系我司完成续费");
                }
                else if (d < 30 && d > 0)//距离过期仅剩30天 在登录页面弹出提示 3-24
                {
                    session.RemainDate = d;
                }
                // The staff lookup runs only after the version and payment checks, so an outdated
                // PDA or an expired account is rejected before any password is tried and no error
                // count is raised.
                StaffModel ent = UserDALHelper.QueryStaffForLogin(model);
                // Unlike StaffLoginForWxCustomer, the else-if below compares Pwd exactly as
                // received, ignoring case and without MD5. An empty stored password never matches,
                // so such an account always takes the failure branch and gains an error count.
                if (ent == null || ent.Id <= 0)
                {
                    response.msg = string.Format("该用户名不存在或已被锁住，请联系管理员！");
                }
                else if (!string.IsNullOrEmpty(ent.Pwd) && string.Compare(ent.Pwd, staffModel.Pwd, true) == 0)
                {
                    string post = "";
                    if (!string.IsNullOrWhiteSpace(ent.PostName))
                    {
                        post = ent.PostName;
                        ent.PostName = null;
                    }
                    // Company selection follows the same rules as StaffLoginForWxCustomer: one id
                    // is used directly, and several ids choose between the 总公司 company and the
                    // first listed id. A blank NCompany leaves company at 0 and both names empty.
                    string NCompany = ent.NCompany;
                    long? company = 0;
                    string CompanySN = "";
                    string CompanyENSN = "";
                    if (!string.IsNullOrWhiteSpace(NCompany))
                    {

                        if (NCompany.Split(',').ToList().Count == 1)//操作人只归属一个公司
                        {
                            company = Convert.ToInt64((NCompany.Split(',').ToList().FirstOrDefault()));
                            V_CompanyInfoModel Cmodel = BaseDataDALHelper.QueryCompany(new V_CompanyInfoModel() { Id = company }).FirstOrDefault();
                            CompanySN = Cmodel.ShortName;
                            CompanyENSN = Cmodel.CompanyEnName;
                        }
                        else //操作人归属多个公司
                        {
                            V_CompanyInfoModel Cmodel1 = BaseDataDALHelper.QueryCompany(new V_CompanyInfoModel() { CompanyType = "总公司" }).FirstOrDefault();
                            if (Cmodel1 == null) { throw new Exception("请联系管理员设置总公司"); }
                            CompanySN = Cmodel1.ShortName;
                            CompanyENSN = Cmodel1.CompanyEnName;

                            if (ent.CompanyName.Contains(CompanySN))
                            {
                                company = Cmodel1.Id;//判断用户登陆时的公司名称是否包含总公司
                            }
                            else
                            {
                                company = Convert.ToInt64((NCompany.Split(',').ToList().FirstOrDefault()));
                            }

                        }
                    }
                    // The first entry of the comma-separated Country list becomes Country; the
                    // whole list, or "-1" when blank, becomes AllCountry below.
                    var ncountry = ent.Country;
                    long? country = 0;
                    if (!string.IsNullOrWhiteSpace(ncountry))
                    {
                        country = Convert.ToInt64(ncountry.Split(',').ToList().FirstOrDefault());
                    }
                    //修改员工最后登录时间
                    ent.ErrorCount = -1;
                    ent.LastLoginDate = DateTime.Now.ToString();
                    ent.LoginType = staffModel.LoginType;
                    UserDALHelper.ModifyStaffForLogin(ent);
                    // session1 carries the token contents: the staff id and name, the login time
                    // and type, the stock fields, the chosen company and country, and the full
                    // company and country lists.
                    UserSession session1 = new UserSession();
                    session1.UserId = Convert.ToInt32(ent.Id);
                    session1.UserName = ent.Name;
                    // LoginDate is parsed back from the string written just above, so it
                    // round-trips through the current culture's date format and loses sub-second
                    // precision.
                    session1.LoginDate = Convert.ToDateTime(ent.LastLoginDate);
                    session1.LoginType = ent.LoginType;
                    // StockId is Convert.ToInt32 of the staff member's Company field; a value that
                    // cannot be converted throws into the catch after ModifyStaffForLogin has
                    // already stored the successful login.
                    session1.StockId = Convert.ToInt32(ent.Company);
                    session1.Stock = ent.Stock;
                    session1.Company = company;
                    session1.PostName = post;
                    session1.Country = country;
                    // When the staff member has no companies or countries, the lists are stored as
                    // "-1" rather than empty.
                    session1.AllCompany = string.IsNullOrWhiteSpace(NCompany) ? "-1" : NCompany;
                    session1.AllCountry = string.IsNullOrWhiteSpace(ncountry) ? "-1" : ncountry;
                    response.code = HttpResponseCode.Success;
                    // The token is the JSON of session1, DES-encrypted under
                    // LoginContextEncryKey.Key, the same key InterfaceStaffLogin uses.
                    response.data = EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(session1), LoginContextEncryKey.Key);
                    // msg joins four values with commas in a fixed order: post, company short
                    // name, company English name and staff id, for example "post,SN,ENSN,42".
                    // Empty parts still keep their commas.
                    response.msg = post + "," + CompanySN + "," + CompanyENSN + "," + ent.Id;
                    CommonDALHelper.WriteOperateLog(new OperationLogModel() { UserId = ent.Id, BillId = 0, TableName = DBTableName.Customer, OperateDate = DateTime.Now.ToString(), OperateType = "用户登录", Contents = string.Format("用户登录:{0}", ent.Name), JsonData = "" });
                }
                else
                {
                    // The failure handling matches StaffLoginForWxCustomer: clamp the stored count
                    // to at least 0, add one, and lock the account when remainTimes reaches 0.
                    StaffModel entity = new StaffModel();
                    entity.Id = ent.Id;
                    int count = Convert.ToInt32(ent.ErrorCount) > 0 ? Convert.ToInt32(ent.ErrorCount) : 0;
                    entity.ErrorCount = count + 1;
                    int remainTimes = 5 - Convert.ToInt32(entity.ErrorCount);
                    if (remainTimes <= 0)
                    {
                        entity.IsLock = "1";
                        remainTimes = 0;
                    }
                    UserDALHelper.ModifyStaffForLogin(entity);
                    response.msg = string.Format("密码不对，您还有{0}次机会，否则账号将被锁住！", remainTimes);
                }


            }
            catch (Exception ex)
            {
                // Only the expiry case clears Isfail, so its message is shown as is, while every
                // other exception, including the version checks, gets the generic login-error
                // prefix.
                if (Isfail)
                {
                    response.msg = "登录异常，联系管理员！" + ex.Message;
                }
                else
                {
                    response.msg = ex.Message;
                }

                // The error log has no session, so it uses user id 0 and records WeiXinNo, or Name
                // when WeiXinNo is blank.
                string strJson = staffModel.WeiXinNo;
                if (string.IsNullOrWhiteSpace(staffModel.WeiXinNo)) strJson = staffModel.Name;
                CommonController.WriteErroLog(new UserSession() { UserId = 0 }, ErrorLogType.Login, strJson, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        /// <summary>
        /// Same flow as StaffLogin, but with no LoginCompany lookup and no subscription check. The
        /// request is logged first, msg has three parts with no staff id, and the operation log
        /// sets no TableName or JsonData.
        /// </summary>
        [HttpPost]
        public IHttpActionResult InterfaceStaffLogin([FromBody] StaffModel staffModel)
        {
            // Only Name, WeiXinNo, LoginType and Version are serialized for the log line; a null
            // body logs the JSON value null.
            logger.Info("StaffLogin登录接口入参：" + JsonConvert.SerializeObject(staffModel == null ? null : new { staffModel.Name, staffModel.WeiXinNo, staffModel.LoginType, staffModel.Version }));
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            try
            {
                StaffModel model = new StaffModel();
                if (!string.IsNullOrWhiteSpace(staffModel.WeiXinNo))
                {
                    model.WeiXinNo = staffModel.WeiXinNo;
                }
                else
                {
                    model.Name = staffModel.Name;
                }

                model.IsLock = "0";
                // A non-web login still has to match the BBH support-info version exactly, as in
                // StaffLogin.
                if (staffModel.LoginType != "网页")
                {
                    var PDA = CommonDALHelper.QuerySupportInfo(new SupportInfoModel { SupporInfoTypeNumber = "BBH" }).FirstOrDefault();
                    if (PDA == null) { throw new Exception("请先设置PDA的最新版本，再来登录PDA。"); }
                    if (PDA != null && PDA.Number != staffModel.Version) { throw new Exception(string.Format("最新PDA版本为{0},你登录的版本为{1},请更新PDA版本", PDA.Number, staffModel.Version)); }
                }

                // With no payment check before it, the staff lookup here follows straight after
                // the version check.
                StaffModel ent = UserDALHelper.QueryStaffForLogin(model);
                // On a found account, the else-if below compares Pwd as received, ignoring case;
                // an empty stored password always falls into the failure branch.
                if (ent == null || ent.Id <= 0)
                {
                    response.msg = string.Format("该用户名不存在或已被锁住，请联系管理员！");
                }
                else if (!string.IsNullOrEmpty(ent.Pwd) && string.Compare(ent.Pwd, staffModel.Pwd, true) == 0)
                {
                    string post = "";
                    if (!string.IsNullOrWhiteSpace(ent.PostName))
                    {
                        post = ent.PostName;
                        ent.PostName = null;
                    }
                    string NCompany = ent.NCompany;
                    long? company = 0;
                    string CompanySN = "";
                    string CompanyENSN = "";
                    if (!string.IsNullOrWhiteSpace(NCompany))
                    {

                        if (NCompany.Split(',').ToList().Count == 1)//操作人只归属一个公司
                        {
                            company = Convert.ToInt64((NCompany.Split(',').ToList().FirstOrDefault()));
                            V_CompanyInfoModel Cmodel = BaseDataDALHelper.QueryCompany(new V_CompanyInfoModel() { Id = company }).FirstOrDefault();
                            CompanySN = Cmodel.ShortName;
                            CompanyENSN = Cmodel.CompanyEnName;
                        }
                        else //操作人归属多个公司
                        {
                            V_CompanyInfoModel Cmodel1 = BaseDataDALHelper.QueryCompany(new V_CompanyInfoModel() { CompanyType = "总公司" }).FirstOrDefault();
                            if (Cmodel1 == null) { throw new Exception("请联系管理员设置总公司"); }
                            CompanySN = Cmodel1.ShortName;
                            CompanyENSN = Cmodel1.CompanyEnName;

                            if (ent.CompanyName.Contains(CompanySN))
                            {
                                company = Cmodel1.Id;//判断用户登陆时的公司名称是否包含总公司
                            }
                            else
                            {
                                company = Convert.ToInt64((NCompany.Split(',').ToList().FirstOrDefault()));
                            }

                        }
                    }
                    var ncountry = ent.Country;
                    long? country = 0;
                    if (!string.IsNullOrWhiteSpace(ncountry))
                    {
                        country = Convert.ToInt64(ncountry.Split(',').ToList().FirstOrDefault());
                    }
                    //修改员工最后登录时间
                    ent.ErrorCount = -1;
                    ent.LastLoginDate = DateTime.Now.ToString();
                    ent.LoginType = staffModel.LoginType;
                    UserDALHelper.ModifyStaffForLogin(ent);
                    UserSession session = new UserSession();
                    session.UserId = Convert.ToInt32(ent.Id);
                    session.UserName = ent.Name;
                    session.LoginDate = Convert.ToDateTime(ent.LastLoginDate);
                    session.LoginType = ent.LoginType;
                    session.StockId = Convert.ToInt32(ent.Company);
                    session.Stock = ent.Stock;
                    session.Company = company;
                    session.PostName = post;
                    session.Country = country;
                    session.AllCompany = string.IsNullOrWhiteSpace(NCompany) ? "-1" : NCompany;
                    session.AllCountry = string.IsNullOrWhiteSpace(ncountry) ? "-1" : ncountry;
                    response.code = HttpResponseCode.Success;
                    // The token uses the same key and session fields as StaffLogin, so the two
                    // logins issue interchangeable tokens.
                    response.data = EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(session), LoginContextEncryKey.Key);
                    // msg carries only post, short name and English name, comma-separated, without
                    // the staff id that StaffLogin appends.
                    response.msg = post + "," + CompanySN + "," + CompanyENSN;
                    CommonDALHelper.WriteOperateLog(new OperationLogModel() { UserId = ent.Id, BillId = 0, OperateDate = DateTime.Now.ToString(), OperateType = "用户登录", Contents = string.Format("用户登录:{0}", ent.Name) });
                }
                else
                {
                    // Wrong password: the error count grows by one from a floor of 0, and the
                    // fifth miss sets IsLock "1".
                    StaffModel entity = new StaffModel();
                    entity.Id = ent.Id;
                    int count = Convert.ToInt32(ent.ErrorCount) > 0 ? Convert.ToInt32(ent.ErrorCount) : 0;
                    entity.ErrorCount = count + 1;
                    int remainTimes = 5 - Convert.ToInt32(entity.ErrorCount);
                    if (remainTimes <= 0)
                    {
                        entity.IsLock = "1";
                        remainTimes = 0;
                    }
                    UserDALHelper.ModifyStaffForLogin(entity);
                    response.msg = string.Format("密码不对，您还有{0}次机会，否则账号将被锁住！", remainTimes);
                }


            }
            catch (Exception ex)
            {
                response.msg = "登录异常，联系管理员！" + ex.Message;
                string strJson = staffModel.WeiXinNo;
                if (string.IsNullOrWhiteSpace(staffModel.WeiXinNo)) strJson = staffModel.Name;
                CommonController.WriteErroLog(new UserSession() { UserId = 0 }, ErrorLogType.Login, strJson, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        /// <summary>
        /// Creates a staff record for a caller with a valid token; a false result from AddStaff
        /// leaves the response at Fail with no message.
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddStaff([FromBody] StaffModel staffModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {



                if (!CommonFunctionHelper.ValidSession(staffModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // CreaterId is always taken from the session, overwriting whatever the request
                // supplied.
                staffModel.CreaterId = session.UserId;
                bool result = UserDALHelper.AddStaff(staffModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "新增员工成功！";


                }

            }
            catch (Exception ex)
            {
                response.msg = string.Format("新增员工：{0}！", ex.Message);
                // The error log records the submitted staff Name as its detail.
                CommonController.WriteErroLog(session, ErrorLogType.AddStaff, staffModel.Name, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        /// <summary>
        /// Updates a staff record. Callers whose PostName contains 管理员 may edit anyone; everyone
        /// else may edit only their own record.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyStaff([FromBody] StaffModel staffModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(staffModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // FormNO "SELF", in any case, points the update at the caller's own id whatever Id
                // was sent.
                if (staffModel.FormNO != null && staffModel.FormNO.ToUpper() == "SELF")
                {
                    staffModel.Id = session.UserId;
                }
                // The check uses session.PostName, so the admin test depends on the post stored in
                // the token at login. Example: a caller with PostName "sales" and UserId 8 asking
                // to edit Id 9 is refused.
                if ((string.IsNullOrWhiteSpace(session.PostName) || !session.PostName.Contains("管理员")) && session.UserId != staffModel.Id)
                {
                    response.msg = "无权修改该用户信息";
                    return Json(response);
                }
                // ModifierId and ModifyDate come from the session and the server clock, the date
                // as current-culture text.
                staffModel.ModifierId = session.UserId;
                staffModel.ModifyDate = System.DateTime.Now.ToString();
                bool result = UserDALHelper.ModifyStaff(staffModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "修改员工信息成功！";
                    // The log entry tells a password change apart from an information change only
                    // by whether Pwd was supplied in the request.
                    CommonDALHelper.WriteOperateLog(new OperationLogModel() { UserId = session.UserId, BillId = 0, OperateDate = System.DateTime.Now.ToString(), OperateType = "修改员工信息", Contents = string.IsNullOrWhiteSpace(staffModel.Pwd) ? "修改用户信息" : "修改用户密码" });

                }

            }
            catch (Exception ex)
            {
                response.msg = string.Format("修改员工信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyStaff, staffModel.Name, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        /// <summary>
        /// Changes a staff password. Checks run in this order: body present, token valid, SELF
        /// redirect, maintenance window, then the admin-or-self rule.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyStaffPassword([FromBody] StaffModel staffModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                // 1、参数校验
                if (staffModel == null)
                {
                    response.msg = "请求参数错误";
                    return Json(response);
                }

                // 2、身份校验
                if (!CommonFunctionHelper.ValidSession(staffModel.Token, ref session))
                {
                    response.msg = "身份识别错误，请重新登录！";
                    return Json(response);
                }

                // 3、用户信息修改
                if (!string.IsNullOrWhiteSpace(staffModel.FormNO) && staffModel.FormNO.Equals("SELF", System.StringComparison.OrdinalIgnoreCase))
                {
                    // FormNO SELF is matched ignoring case, as in ModifyStaff, and redirects the
                    // change to the caller's own id.
                    staffModel.Id = session.UserId;
                }

                #region 添加判断，修改密码时登录的用户必须为管理员或本人才可以操作

                // 北京时间 00:00-08:00 系统维护，不允许修改密码
                DateTime myTime = DateTime.UtcNow.AddHours(8);
                // The time is UTC shifted by eight hours; for example, 23:30 UTC becomes 07:30 and
                // is refused, while 00:30 UTC becomes 08:30 and is allowed.
                if (myTime.Hour < 8)
                {
                    response.msg = "系统维护中";
                    return Json(response);
                }

                // Same admin-or-self rule as ModifyStaff; a caller whose PostName lacks 管理员 may
                // change only the password of their own id.
                if ((string.IsNullOrWhiteSpace(session.PostName) || !session.PostName.Contains("管理员")) && session.UserId != staffModel.Id)
                {
                    // 非管理员，无权修改其他用户密码
                    response.msg = "无权修改该用户密码";
                    return Json(response);
                }

                #endregion 添加判断，修改密码时登录的用户必须为管理员或本人才可以操作

                // ModifierId comes from the session; a false result from ModifyStaffPassword
                // leaves the response at Fail with no message.
                staffModel.ModifierId = session.UserId;
                bool result = UserDALHelper.ModifyStaffPassword(staffModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "登录密码修改成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("登录密码修改失败：{0}！", ex.Message);
                // The error log carries an empty detail string, so it does not name the staff
                // member involved.
                CommonController.WriteErroLog(session, ErrorLogType.ModifyStaff, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        /// <summary>
        /// Lists staff for a staff or external token. The subscription status is attached to the
        /// first row, and the list is paged when page and limit are both positive.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryStaff([FromBody] StaffModel staffModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            bool isfail = true;
            try
            {
                // The staff token is tried first, and ExternalValidSession is tried only when it
                // fails, so either kind of token passes.
                if (!CommonFunctionHelper.ValidSession(staffModel.Token, ref session) && !CommonFunctionHelper.ExternalValidSession(staffModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // LoginCompany comes from the lowercased request URL. GetAllCompanyId then works
                // on the session by ref before QueryStaffInfo receives it, so QueryStaffInfo sees
                // any changes it makes.
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                UserDALHelper.GetAllCompanyId(ref session);
                // Type "My" forces the query to the caller's own id, ignoring any Id sent.
                if (staffModel.Type == "My")
                {
                    staffModel.Id = session.UserId;
                }
                List<StaffModel> entityList = UserDALHelper.QueryStaffInfo(staffModel, session);

                // The payment check runs after the query. An expired account throws with isfail
                // cleared, so its text is shown alone; otherwise the day count, or 365 when the
                // check failed, goes onto the first row's RemainDate.
                int d = 365;
                try
                {
                    d = UserDALHelper.CheckCompanyPay(session);
                }
                catch (Exception)
                {
                }
                if (d == -1)
                {
                    isfail = false;
                    throw new Exception("您的账户已到期。如需继续使用，请联系我司完成续费");
                }
                else if (entityList != null && entityList.Count() > 0)
                {
                    entityList[0].RemainDate = d;
                }
                // page is 1-based: page 2 with limit 20 skips 20 rows and takes up to 20, and
                // count holds the total before paging. A page or limit of zero or less returns the
                // whole list and leaves count unset.
                if (staffModel.page > 0 && staffModel.limit > 0)
                {
                    response.count = entityList.Count;
                    entityList = entityList.Skip((staffModel.page - 1) * staffModel.limit).Take(staffModel.limit).ToList();
                }
                response.code = HttpResponseCode.Success;
                response.data = entityList;
            }
            catch (Exception ex)
            {
                if (isfail)
                {
                    response.msg = string.Format("查询员工信息失败：{0}！", ex.Message);
                }
                else
                {
                    response.msg = string.Format(ex.Message);
                }
                CommonController.WriteErroLog(session, ErrorLogType.QueryStaff, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        /// <summary>
        /// Same scoping as QueryStaff, through LoginCompany and GetAllCompanyId, but with
        /// QueryStaffList, no subscription check and no RemainDate.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryStaffList([FromBody] StaffModel staffModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(staffModel.Token, ref session) && !CommonFunctionHelper.ExternalValidSession(staffModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                UserDALHelper.GetAllCompanyId(ref session);
                List<StaffModel> entityList = UserDALHelper.QueryStaffList(staffModel, session);
                // Paging is done in memory after the full list is loaded; count is the total
                // before Skip and Take.
                if (staffModel.page > 0 && staffModel.limit > 0)
                {
                    response.count = entityList.Count;
                    entityList = entityList.Skip((staffModel.page - 1) * staffModel.limit).Take(staffModel.limit).ToList();
                }
                response.code = HttpResponseCode.Success;
                response.data = entityList;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询员工信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryStaff, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        
        /// <summary>
        /// Returns ConditonModel rows for a staff or external token. It does not set LoginCompany,
        /// does not call GetAllCompanyId and does not page, so the session is passed as
        /// ValidSession left it.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryStaffList_Conditon([FromBody] StaffModel staffModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(staffModel.Token, ref session) && !CommonFunctionHelper.ExternalValidSession(staffModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                List<ConditonModel> entityList = UserDALHelper.QueryStaffList_Conditon(staffModel, session);
                response.code = HttpResponseCode.Success;
                response.data = entityList;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询员工信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryStaff, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        /// <summary>
        /// Requires a non-blank PostNumber and reads no Token. It passes a new, unfilled
        /// UserSession to the same DAL query that QueryStaffList_Conditon uses.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QuerySalerInfo([FromBody] StaffModel staffModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (string.IsNullOrWhiteSpace(staffModel.PostNumber))
                {
                    response.msg = string.Format("请输入需要查询的岗位");
                    return Json(response);
                }

                List<ConditonModel> entityList = UserDALHelper.QueryStaffList_Conditon(staffModel, session);
                response.code = HttpResponseCode.Success;
                response.data = entityList;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询员工信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryStaff, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        // 禁用、反禁用
        [HttpPost]
        public IHttpActionResult ForbiddenStaff([FromBody] ForbiddenModel forbiddenModel)
        {
            // ForbiddenStaff in the DAL gets both the caller's session and the request model; a
            // false result gets its own contact-the-administrator message instead of an empty one.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(forbiddenModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                bool result = UserDALHelper.ForbiddenStaff(session, forbiddenModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "操作成功！";
                }
                else
                {
                    response.msg = string.Format("禁用/反禁用失败，请联系管理员！");
                }

            }
            catch (Exception ex)
            {
                response.msg = string.Format("禁用反禁用员工：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyStaff, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        /// <summary>
        /// Returns membership details for one customer. The external token is tried first here, the
        /// reverse of the other query actions.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryMembershipMsg([FromBody] CustomerModel customerModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ExternalValidSession(customerModel.Token, ref session) && !CommonFunctionHelper.ValidSession(customerModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // CustomerId is a string parsed with long.Parse, so a missing or non-numeric id
                // throws into the catch. Success requires the returned entity's CustomerId to be
                // non-empty; otherwise the reply is Fail with a no-data message.
                CustomerModel entity = UserDALHelper.QueryMembership(long.Parse(customerModel.CustomerId));
                if (!string.IsNullOrEmpty(entity.CustomerId))
                {
                    response.code = HttpResponseCode.Success;
                    response.data = entity;
                    response.msg = "获取成功！";
                }
                else
                {

                    response.msg = "暂无数据";

                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("获取失败", ex.Message);
            }

            return Json(response);
        }

        /// <summary>
        /// 根据销售员ID查询公司
        /// </summary>
        /// <param name="staffCompanyInfo"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryStaffCompany([FromBody] StaffCompanyInfoModel staffCompanyInfo)
        {
            // Returns the company rows that QueryStaffCompany gives for the request model. Errors
            // go only into msg; no error log is written.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(staffCompanyInfo.Token, ref session) && !CommonFunctionHelper.ExternalValidSession(staffCompanyInfo.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                List<StaffCompanyInfoModel> entity = new List<StaffCompanyInfoModel>();
                // The empty list created above is replaced by the DAL result, so data holds
                // exactly what QueryStaffCompany returns.
                entity = UserDALHelper.QueryStaffCompany(staffCompanyInfo);
                response.code = HttpResponseCode.Success;
                response.data = entity;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询销售员所属公司信息异常：{0}！", ex.Message);
            }

            return Json(response);
        }

        /// <summary>
        /// Looks the customer up by the numeric Id, where GetValueOrDefault turns a missing Id into
        /// 0. Whatever QueryMembership returns is sent as data with Success, with no check on its
        /// content.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryMembership([FromBody] CustomerModel Customer)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(Customer.Token, ref session) && !CommonFunctionHelper.ExternalValidSession(Customer.Token, ref session))

                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                CustomerModel customer = UserDALHelper.QueryMembership(Customer.Id.GetValueOrDefault());

                response.code = HttpResponseCode.Success;
                response.data = customer;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询销售员所属公司信息异常：{0}！", ex.Message);
            }

            return Json(response);
        }
        /// <summary>
        /// 根据销售员ID查询公司
        /// </summary>
        /// <param name="staffCompanyInfo"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryStaffCompanyList([FromBody] StaffCompanyInfoModel staffCompanyInfo)
        {
            // Same shape as QueryStaffCompany, but calls QueryStaffCompanyList; exceptions reuse
            // the same message and write no error log.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(staffCompanyInfo.Token, ref session) && !CommonFunctionHelper.ExternalValidSession(staffCompanyInfo.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                List<StaffCompanyInfoModel> entity = new List<StaffCompanyInfoModel>();
                entity = UserDALHelper.QueryStaffCompanyList(staffCompanyInfo);
                response.code = HttpResponseCode.Success;
                response.data = entity;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询销售员所属公司信息异常：{0}！", ex.Message);
            }

            return Json(response);
        }

        /// <summary>
        /// 忘记密码接口
        /// </summary>
        /// <param name="customerModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ForgotPassword([FromBody] CustomerModel customerModel)
        {
            // Starts password recovery without a token. UserDALHelper.ForgotPassword returns "-1"
            // or "-2" as markers; any other string is used as the target for the SMS.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {

                var str = UserDALHelper.ForgotPassword(customerModel);
                // The response codes -1 and -2 repeat the DAL markers, so a client can tell an
                // unknown account from a missing phone number without reading msg.
                if (str == "-1")
                {
                    response.code = -1;
                    response.msg = "该账号不存在！";

                }
                else if (str == "-2")
                {
                    response.code = -2;
                    response.msg = "手机号不存在，请联系客服！";
                }
                else
                {
                    // Four bytes from the cryptographic RandomNumberGenerator are read as a uint,
                    // reduced mod 10000 and padded to four digits. For example, 123456789 gives
                    // 6789, and 42 gives 0042.
                    byte[] bytes = new byte[4];
                    using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) { rng.GetBytes(bytes); }
                    string code = (BitConverter.ToUInt32(bytes, 0) % 10000).ToString("D4");
                    // TelPush_LY receives the code inside a content template, with the DAL's
                    // returned string as recipient. A non-Success reply returns early with the SMS
                    // module's message, and the response stays at Fail.
                    HttpResponseModel sms = LYPushDALHelper.TelPush_LY(new MerchandiseCatModel { Title = "验证码", Content = string.Format("您的验证码为：{0}", code) }, str);
                    if (sms.code != HttpResponseCode.Success)
                    {
                        response.msg = string.Format("获取验证码异常：{0}！", sms.msg);
                        return Json(response);
                    }
                    response.msg = "验证码已下发至手机";
                    response.code = HttpResponseCode.Success;
                    response.data = EncryDecryHelper.MD5ToString(code);

                }


            }
            catch (Exception ex)
            {
                response.msg = string.Format("获取验证码异常：{0}！", ex.Message);
            }

            return Json(response);
        }

        /// <summary>
        /// 忘记密码 修改密码接口
        /// </summary>
        /// <param name="customerModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult UpdatePWD([FromBody] CustomerModel customerModel)
        {
            // Sets a new password after recovery, without reading a token. The int from UpdatePWD
            // decides the outcome.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {

                int re = UserDALHelper.UpdatePWD(customerModel);

                // Only 0 counts as failure and maps to code -1; any other value, negative ones
                // included, is reported as Success.
                if (re == 0)
                {
                    response.code = -1;
                    response.msg = "修改失败！";

                }

                else
                {
                    response.msg = "修改成功,即将跳转登录页。";
                    response.code = HttpResponseCode.Success;

                }

            }
            catch (Exception ex)
            {
                // Exceptions surface only in msg with their text; no error log is written for this
                // action.
                response.msg = string.Format("修改异常：{0}！", ex.Message);
            }

            return Json(response);
        }

    }
}
