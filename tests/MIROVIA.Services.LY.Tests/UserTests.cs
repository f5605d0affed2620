/*
 * Tests the staff and customer account endpoints: login, paid-tenant checks, lockout, PDA version
 * gating, the customer mini-program login, staff maintenance, password reset and membership. Every
 * staff test first calls PaidTenantStaff(), which gives the PAIDTENANT tenant 100 paid days and
 * creates a company and a staff member. Whether a call is allowed then depends on the host passed
 * to Post. PaidHost reaches the paid tenant. The default host and the expired host get the Expired
 * message. Session tokens come back DES-encrypted, and the tests decrypt them with the
 * LoginContextEncryKey keys to check what the session holds.
 */
using System;
using System.Data;
using System.Linq;
using MIROVIA.Services.LY.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class UserTests
    {
        /// <summary>
        /// The host that maps to PAIDTENANT; requests sent without it are treated as another
        /// tenant.
        /// </summary>
        public const string PaidHost = "paid.tenant.test";
        /// <summary>
        /// The exact refusal text for a tenant with no valid paid period.
        /// </summary>
        public const string Expired = "您的账户已到期。如需继续使用，请联系我司完成续费";

        /// <summary>
        /// The test's own tenant (PAIDTENANT, reached by PaidHost) paid for 100 days; a company and a staff member in it.
        /// </summary>
        public static (int company, int staff, string name, string pwd) PaidTenantStaff(string post = "管理员")
        {
            // Another payment row is added on each call. With PaidUntil set to today plus 100,
            // QueryStaff later reports RemainDate 100.
            Sql("insert into T_BD_COMPANYPAY(LoginCompany,PaidUntil) values('PAIDTENANT',current_date+100)");
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            int company = (int)Sql("insert into T_BD_COMPANY(FNAME,FSHORTNAME,FCOMPANYENNAME,FCOMPANYTYPE) values(@p0,@p1,@p2,'分公司') returning FID",
                "公司" + tag, "简" + tag, "EN" + tag).Rows[0][0];
            // The stored password is the MD5 string of "pw" + tag, and clients send that hash as
            // Pwd.
            string name = "staff" + tag, pwd = EncryDecryHelper.MD5ToString("pw" + tag);
            // FNCOMPANY holds the company id as text, and country 86 comes back as session
            // Country.
            int staff = (int)Sql("insert into T_BD_STAFF(FNAME,FPWD,FNCOMPANY,FCOUNTRY) values(@p0,@p1,@p2,'86') returning FID", name, pwd, company.ToString()).Rows[0][0];
            // The staff member gets post number GLY under the given post name, which defaults to
            // 管理员.
            Sql("insert into T_BD_STAFF_POST(FSTAFFID,FPOSTNUMBER,FPOSTNAME) values(@p0,'GLY',@p1)", staff, post);
            return (company, staff, name, pwd);
        }

        [Fact]
        public void LoginOnTheSeededDataOrAfterThePaidDateIsRefused()
        {
            var s = PaidTenantStaff();
            // No host argument: the default host's tenant has no paid period, so even correct
            // credentials get Expired.
            JObject seeded = Post("/api/User/StaffLogin", new { Name = s.name, Pwd = s.pwd, LoginType = "网页" });
            Assert.Equal(1, (int)seeded["code"]);
            Assert.Equal(Expired, (string)seeded["msg"]);

            Sql("insert into T_BD_COMPANYPAY(LoginCompany,PaidUntil) values('EXPIREDTENANT',current_date-1)");
            Assert.Equal(Expired, (string)Post("/api/User/StaffLogin", new { Name = s.name, Pwd = s.pwd, LoginType = "网页" }, "expired.tenant.test")["msg"]);
            // Once the tenant has expired, token-based calls are refused too, not just login.
            Assert.Equal(Expired, (string)Post("/api/User/QueryStaff", new { Token = Token(s.staff, "管理员", s.company) })["msg"]);
        }

        [Fact]
        public void StaffLoginIssuesATokenThatIsReadBack()
        {
            var s = PaidTenantStaff();
            // The upper-cased hash still logs in, so the password check ignores case.
            JObject login = Post("/api/User/StaffLogin", new { Name = s.name, Pwd = s.pwd.ToUpper(), LoginType = "网页" }, PaidHost);
            Assert.Equal(0, (int)login["code"]);
            // The message reads post, company short name, company English name, staff id, joined
            // by commas.
            Assert.Equal(string.Format("管理员,{0},{1},{2}", Sql("select FSHORTNAME from T_BD_COMPANY where FID=@p0", s.company).Rows[0][0],
                Sql("select FCOMPANYENNAME from T_BD_COMPANY where FID=@p0", s.company).Rows[0][0], s.staff), (string)login["msg"]);

            // data is the session JSON encrypted with LoginContextEncryKey.Key; the mini-program
            // login at the end uses ExternalKey instead.
            JObject session = JObject.Parse(EncryDecryHelper.DESDecrypt((string)login["data"], LoginContextEncryKey.Key));
            Assert.Equal(s.staff, (int)session["UserId"]);
            Assert.Equal(s.company, (long)session["Company"]);
            Assert.Equal(86, (long)session["Country"]);
            Assert.Equal("管理员", (string)session["PostName"]);

            // Type My returns only the caller's own record, hence Single().
            JObject mine = Post("/api/User/QueryStaff", new { Token = (string)login["data"], Type = "My" }, PaidHost);
            JToken me = ((JArray)mine["data"]).Single();
            Assert.Equal(s.name, (string)me["Name"]);
            Assert.Equal(100, (int)me["RemainDate"]);
            Assert.Equal("GLY", (string)me["Post"][0]["PostNumber"]);
            Assert.Equal(1L, Sql("select count(1) from T_BD_OPERATIONLOG where UserId=@p0 and OperateType='用户登录' and Contents=@p1", (long)s.staff, "用户登录:" + s.name).Rows[0][0]);
            // A successful login leaves FERRORCOUNT at -1.
            Assert.Equal(-1, (int)Sql("select FERRORCOUNT from T_BD_STAFF where FID=@p0", s.staff).Rows[0][0]);
        }

        [Fact]
        public void WrongPasswordsCountDownAndLock()
        {
            var s = PaidTenantStaff();
            // Five wrong passwords count the remaining chances down from 4 to 0, and the fifth
            // locks the account.
            for (int left = 4; left >= 0; left--)
            {
                JObject wrong = Post("/api/User/StaffLogin", new { Name = s.name, Pwd = "wrong", LoginType = "网页" }, PaidHost);
                Assert.Equal(string.Format("密码不对，您还有{0}次机会，否则账号将被锁住！", left), (string)wrong["msg"]);
            }
            Assert.Equal("1", (string)Sql("select FISLOCK from T_BD_STAFF where FID=@p0", s.staff).Rows[0][0]);
            // Once locked, even the right password gets the locked-or-unknown message.
            JObject locked = Post("/api/User/StaffLogin", new { Name = s.name, Pwd = s.pwd, LoginType = "网页" }, PaidHost);
            Assert.Equal("该用户名不存在或已被锁住，请联系管理员！", (string)locked["msg"]);
        }

        [Fact]
        public void PdaLoginNeedsTheLatestVersion()
        {
            var s = PaidTenantStaff();
            // A PDA version row is seeded only if no active BBH row exists; otherwise the existing
            // lowest-FID row sets the required version.
            if (Sql("select 1 from T_BD_SUPPORTINFO a join T_BD_SUPPORTINFOTYPE b on a.FSUPPORTINFOTYPEID=b.FID where b.FNUMBER='BBH' and a.FFORBIDSTATUS=0").Rows.Count == 0)
            {
                int type = (int)Sql("insert into T_BD_SUPPORTINFOTYPE(FNUMBER,FNAME) values('BBH','PDA版本') returning FID").Rows[0][0];
                Sql("insert into T_BD_SUPPORTINFO(FNUMBER,FNAME,FSUPPORTINFOTYPEID) values('2.0.1','PDA',@p0)", type);
            }
            string version = (string)Sql("select a.FNUMBER from T_BD_SUPPORTINFO a join T_BD_SUPPORTINFOTYPE b on a.FSUPPORTINFOTYPEID=b.FID where b.FNUMBER='BBH' and a.FFORBIDSTATUS=0 order by a.FID limit 1").Rows[0][0];
            JObject old = Post("/api/User/StaffLogin", new { Name = s.name, Pwd = s.pwd, LoginType = "PDA", Version = "0.9" }, PaidHost);
            Assert.Equal(string.Format("登录异常，联系管理员！最新PDA版本为{0},你登录的版本为0.9,请更新PDA版本", version), (string)old["msg"]);
            Assert.Equal(0, (int)Post("/api/User/StaffLogin", new { Name = s.name, Pwd = s.pwd, LoginType = "PDA", Version = version }, PaidHost)["code"]);
            // InterfaceStaffLogin passes on the default host, so it does not apply the paid-tenant
            // check that StaffLogin did.
            Assert.Equal(0, (int)Post("/api/User/InterfaceStaffLogin", new { Name = s.name, Pwd = s.pwd, LoginType = "PDA", Version = version })["code"]);
        }

        [Fact]
        public void StaffLogsIntoTheCustomersMiniProgram()
        {
            var s = PaidTenantStaff();
            int customer = (int)Sql("insert into T_BD_CUSTOMER(FNAME,FCOMPANY,FSALERID) values(@p0,@p1,@p2) returning FID", "cus" + s.name, (long)s.company, s.staff).Rows[0][0];
            // Here Pwd is the plain password: name is "staff" + tag, so Substring(5) yields the
            // tag and "pw" + tag is the text that was hashed.
            JObject login = Post("/api/User/StaffLoginForWxCustomer", new { Name = s.name, Pwd = "pw" + s.name.Substring(5), CustomerID = customer.ToString() });
            Assert.Equal(0, (int)login["code"]);
            // CompanyName in the reply carries the staff login name.
            Assert.Equal(s.name, (string)login["data"]["CompanyName"]);
            JObject session = JObject.Parse(EncryDecryHelper.DESDecrypt((string)login["data"]["Token"], LoginContextEncryKey.ExternalKey));
            Assert.Equal(customer, (int)session["UserId"]);
            // AllCompany is the staff member's company id as text.
            Assert.Equal(s.company.ToString(), (string)session["AllCompany"]);

            JObject missing = Post("/api/User/StaffLoginForWxCustomer", new { Name = s.name, Pwd = s.pwd, CustomerID = "0" });
            Assert.Equal("登录异常，联系管理员！客户ID:0 不存在或已禁用", (string)missing["msg"]);
        }

        [Fact]
        public void StaffAreAddedModifiedForbiddenAndDeleted()
        {
            var admin = PaidTenantStaff();
            string token = Token(admin.staff, "管理员", admin.company), tag = Guid.NewGuid().ToString("N").Substring(0, 8), name = "new" + tag;
            JObject add = Post("/api/User/AddStaff", new { Token = token, Name = name, Pwd = "abc", NCompany = admin.company.ToString(), Post = new[] { new { PostNumber = "XS" + tag, PostName = "销售" } } });
            Assert.Equal("新增员工成功！", (string)add["msg"]);
            // A second add with the same name is refused before the other fields are checked.
            Assert.Equal("新增员工：登录名" + name + "已存在！", (string)Post("/api/User/AddStaff", new { Token = token, Name = name })["msg"]);

            JToken added = ((JArray)Post("/api/User/QueryStaff", new { Token = token, Name = name }, PaidHost)["data"]).Single();
            int id = (int)added["Id"];
            Assert.Equal("销售", (string)added["PostName"]);
            Assert.Contains(((JArray)Post("/api/User/QueryStaffList", new { Token = token })["data"]), r => (int)r["Id"] == id);
            // QuerySalerInfo needs no token and finds staff by post number; without one it asks
            // for a post.
            Assert.Equal(name, (string)((JArray)Post("/api/User/QuerySalerInfo", new { PostNumber = "XS" + tag })["data"]).Single()["Name"]);
            Assert.Equal("请输入需要查询的岗位", (string)Post("/api/User/QuerySalerInfo", new { })["msg"]);
            Assert.Equal(id, (int)((JArray)Post("/api/User/QueryStaffList_Conditon", new { Token = token, PostNumber = "XS" + tag })["data"]).Single()["Id"]);
            Assert.Equal(admin.company, (int)((JArray)Post("/api/User/QueryStaffCompany", new { Token = token, StaffId = id })["data"]).Single()["CompanyId"]);
            Assert.Contains(((JArray)Post("/api/User/QueryStaffCompanyList", new { Token = token, CompanyId = admin.company })["data"]), r => (int)r["StaffId"] == id);

            Assert.Equal(0, (int)Post("/api/User/ModifyStaff", new { Token = token, Id = id, WeiXinNo = "wx" + tag })["code"]);
            Assert.Equal("wx" + tag, (string)Sql("select FWEIXINNO from T_BD_STAFF where FID=@p0", id).Rows[0][0]);

            // 00:00 to 07:59 in UTC+8 counts as maintenance, and both password calls then answer
            // 系统维护中 and change nothing.
            bool maintenance = DateTime.UtcNow.AddHours(8).Hour < 8;
            JObject own = Post("/api/User/ModifyStaffPassword", new { Token = Token(id, "销售", admin.company), FormNO = "self", Pwd = "newpwd" });
            // A sales user may change only their own password, so naming the admin's Id is
            // refused.
            JObject other = Post("/api/User/ModifyStaffPassword", new { Token = Token(id, "销售", admin.company), Id = admin.staff, Pwd = "x" });
            Assert.Equal(maintenance ? "系统维护中" : "登录密码修改成功！", (string)own["msg"]);
            Assert.Equal(maintenance ? "系统维护中" : "无权修改该用户密码", (string)other["msg"]);
            // FPWD holds the value exactly as sent: abc from AddStaff, or newpwd after a
            // successful change.
            Assert.Equal(maintenance ? "abc" : "newpwd", (string)Sql("select FPWD from T_BD_STAFF where FID=@p0", id).Rows[0][0]);

            Assert.Equal(0, (int)Post("/api/User/ForbiddenStaff", new { Token = token, ids = id.ToString(), ForbidStatus = 1 })["code"]);
            // A forbidden staff member drops out of QueryStaffList.
            Assert.DoesNotContain(((JArray)Post("/api/User/QueryStaffList", new { Token = token })["data"]), r => (int)r["Id"] == id);
            // The non-numeric x in ids does not stop the batch from reporting success and deleting
            // the real id.
            Assert.Equal("删除成功！", (string)Post("/api/User/BacthDelStaff", new { Token = token, ids = id + ",x" })["msg"]);
            Assert.Empty(Sql("select 1 from T_BD_STAFF where FID=@p0", id).Rows);
        }

        [Fact]
        public void CustomersResetTheirPasswordAndSeeTheirMembership()
        {
            string name = "cus" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The phone number is drawn from the clock so the stub SMS box holds only this run's
            // message.
            string tel = "139" + DateTime.Now.Ticks % 100000000;
            int customer = (int)Sql("insert into T_BD_CUSTOMER(FNAME,FTEL) values(@p0,@p1) returning FID", name, tel).Rows[0][0];
            int card = (int)Sql("insert into T_BD_MEMBERCARDINFO(FNUMBER,FNAME) values('GOLD','金卡') returning FID").Rows[0][0];
            // The card runs from a day ago to 30 days ahead, so it is current during the test.
            Sql("insert into T_BD_CUSTOMER_CARD(FCUSTOMERID,FMEMBERCARDID,FBEGDATE,FENDDATE) values(@p0,@p1,now()-interval '1 day',now()+interval '30 day')", customer, card);

            string hash = (string)Post("/api/User/ForgotPassword", new { Name = name })["data"];
            // The stub service must hold exactly one message for this number.
            string sms = (string)JArray.Parse(new System.Net.Http.HttpClient().GetStringAsync(WstTests.Stubs + "/message/sent?to=" + tel).Result).Single()["content"];
            // ForgotPassword returns the MD5 of the code sent, which is the last four characters
            // of the SMS.
            Assert.Equal(hash, EncryDecryHelper.MD5ToString(sms.Substring(sms.Length - 4)));
            // An unknown name gets code -1 from both ForgotPassword and UpdatePWD.
            Assert.Equal(-1, (int)Post("/api/User/ForgotPassword", new { Name = name + "x" })["code"]);
            Assert.Equal("修改成功,即将跳转登录页。", (string)Post("/api/User/UpdatePWD", new { Name = name, Pwd = "p2" })["msg"]);
            Assert.Equal(-1, (int)Post("/api/User/UpdatePWD", new { Name = name + "x", Pwd = "p2" })["code"]);

            Assert.Equal("金卡", (string)Post("/api/User/QueryMembership", new { Token = Token(), Id = customer })["data"]["MemberCardName"]);
            Assert.Equal("获取成功！", (string)Post("/api/User/QueryMembershipMsg", new { Token = Token(), CustomerId = customer.ToString() })["msg"]);
            // Customer id 0 has no membership and gets 暂无数据, not an error code.
            Assert.Equal("暂无数据", (string)Post("/api/User/QueryMembershipMsg", new { Token = Token(), CustomerId = "0" })["msg"]);
        }
    }
}
