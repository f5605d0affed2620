/*
 * Data-access helpers for staff login and maintenance, staff posts, company scoping, customer
 * membership and customer password reset. Each public method builds SQL text, runs it through
 * SqlHelper.Query or SqlHelper.ExecuteSQL, and hands query rows to Transformation.DataTableToList.
 * QueryStaffInfo and QueryStaffList share the private QueryStaff, and AddStaff and ModifyStaff
 * share SavePost. GetAllCompanyId fills UserSession.AllCompany, which QueryStaff later reads to
 * limit staff to the user's companies, so it must run before those queries for the limit to apply.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 员工
    /// </summary>
    public static class UserDALHelper
    {
        /// <summary>
        /// 员工查询字段：岗位、所属公司名称、所属仓库名称一并取出
        /// </summary>
        private const string StaffFields = @"s.FID Id,s.FNAME Name,s.FWEIXINNO WeiXinNo,s.FISLOCK IsLock,s.FERRORCOUNT ErrorCount,s.FLASTLOGINDATE LastLoginDate,s.FLOGINTYPE LoginType,
            s.FCOMPANY Company,st.FNAME Stock,s.FNCOMPANY NCompany,s.FCOUNTRY Country,
            (select string_agg(p.FPOSTNAME,',' order by p.FID) from T_BD_STAFF_POST p where p.FSTAFFID=s.FID) PostName,
            (select string_agg(c.FNAME,',' order by c.FID) from T_BD_COMPANY c where c.FID::varchar=any(string_to_array(s.FNCOMPANY,','))) CompanyName";

        /// <summary>
        /// 租户付费检查：返回距到期日的天数；没有到期记录或已过期返回 -1
        /// </summary>
        public static int CheckCompanyPay(UserSession userSession)
        {
            // max over no rows still yields one row holding null, so the DBNull check below is the
            // usual "no payment record" path. Example: PaidUntil ten days ahead gives 10.
            DataTable dt = SqlHelper.Query("select max(PaidUntil)-current_date RemainDays from T_BD_COMPANYPAY where LoginCompany=@LoginCompany",
                new SqlParameter("@LoginCompany", userSession.LoginCompany ?? "")).Tables[0];
            if (dt.Rows.Count == 0 || dt.Rows[0][0] is DBNull)
            {
                return -1;
            }
            int days = Convert.ToInt32(dt.Rows[0][0]);
            // A plan ending today gives 0 and is returned as 0, not -1; only negative differences
            // collapse to -1.
            return days < 0 ? -1 : days;
        }

        /// <summary>
        /// 登录时查询员工（按登录名或微信号、锁定状态），查不到返回 null
        /// </summary>
        public static StaffModel QueryStaffForLogin(StaffModel model)
        {
            StringBuilder sql = new StringBuilder();
            // Forbidden staff never match, and IsLock defaults to "0", so by default only unlocked
            // accounts are found. The password column is added only here so the caller can compare
            // it.
            sql.AppendFormat("select {0},s.FPWD Pwd from T_BD_STAFF s left join T_BD_STOCK st on s.FCOMPANY=st.FID where s.FFORBIDSTATUS=0 and s.FISLOCK=@IsLock", StaffFields);
            // A non-blank WeiXinNo takes priority and the login name is then ignored entirely.
            sql.Append(string.IsNullOrWhiteSpace(model.WeiXinNo) ? " and s.FNAME=@Name" : " and s.FWEIXINNO=@WeiXinNo");
            // All three parameters are always supplied; the one not referenced by the chosen
            // filter is simply unused.
            DataTable dt = SqlHelper.Query(sql.ToString(), new SqlParameter("@IsLock", model.IsLock ?? "0"),
                new SqlParameter("@Name", model.Name ?? ""), new SqlParameter("@WeiXinNo", model.WeiXinNo ?? "")).Tables[0];
            // FirstOrDefault gives null when no row matched.
            return Transformation.DataTableToList<StaffModel>(dt).FirstOrDefault();
        }

        /// <summary>
        /// 登录后记录错误次数、锁定、最后登录时间和登录方式（未给的不改）
        /// </summary>
        public static bool ModifyStaffForLogin(StaffModel model)
        {
            // The error count is always written, with a null ErrorCount stored as 0, so every call
            // sets it.
            StringBuilder sql = new StringBuilder("update T_BD_STAFF set FERRORCOUNT=@ErrorCount");
            if (!string.IsNullOrWhiteSpace(model.IsLock)) sql.Append(",FISLOCK=@IsLock");
            if (!string.IsNullOrWhiteSpace(model.LastLoginDate)) sql.Append(",FLASTLOGINDATE=@LastLoginDate");
            // Only null skips LoginType, so an empty string is still written.
            if (model.LoginType != null) sql.Append(",FLOGINTYPE=@LoginType");
            sql.Append(" where FID=@Id");
            return SqlHelper.ExecuteSQL(sql.ToString(),
                new SqlParameter("@ErrorCount", model.ErrorCount ?? 0),
                new SqlParameter("@IsLock", model.IsLock ?? ""),
                new SqlParameter("@LastLoginDate", string.IsNullOrWhiteSpace(model.LastLoginDate) ? DateTime.Now : Convert.ToDateTime(model.LastLoginDate)),
                new SqlParameter("@LoginType", model.LoginType ?? ""),
                new SqlParameter("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 取当前用户可见的全部公司：未限定公司（-1）时为全部未禁用公司
        /// </summary>
        public static void GetAllCompanyId(ref UserSession userSession)
        {
            // A concrete company list is kept as is; only an empty value or "-1" triggers a
            // reload.
            if (!string.IsNullOrWhiteSpace(userSession.AllCompany) && userSession.AllCompany != "-1")
            {
                return;
            }
            // Example: non-forbidden companies 7, 1 and 3 give "1,3,7". With no such company
            // string_agg yields null, which becomes "-1" below.
            DataTable dt = SqlHelper.Query("select string_agg(FID::varchar,',' order by FID) from T_BD_COMPANY where FFORBIDSTATUS=0").Tables[0];
            string all = dt.Rows[0][0] as string;
            userSession.AllCompany = string.IsNullOrWhiteSpace(all) ? "-1" : all;
        }

        /// <summary>
        /// 查询员工信息（含岗位）；有登录信息时只查其公司范围内的员工
        /// </summary>
        public static List<StaffModel> QueryStaffInfo(StaffModel model, UserSession userSession = null)
        {
            // An empty extra filter means forbidden staff are included here, unlike
            // QueryStaffList.
            List<StaffModel> list = QueryStaff(model, userSession, "");
            if (list.Count > 0)
            {
                // Posts for every returned staff are fetched in one query. Example: staff ids 4
                // and 9 give "in (4,9)".
                DataTable posts = SqlHelper.Query(string.Format("select FSTAFFID StaffId,FPOSTNUMBER PostNumber,FPOSTNAME PostName from T_BD_STAFF_POST where FSTAFFID in ({0}) order by FID",
                    string.Join(",", list.Select(s => s.Id)))).Tables[0];
                foreach (StaffModel staff in list)
                {
                    // Each staff gets only the rows whose StaffId matches; a staff with no posts
                    // gets an empty list because CopyToDataTableOrEmpty returns an empty table
                    // with the same columns.
                    staff.Post = Transformation.DataTableToList<StaffPostModel>(posts.Select("StaffId=" + staff.Id).CopyToDataTableOrEmpty(posts));
                }
            }
            return list;
        }

        /// <summary>
        /// 查询未禁用的员工列表
        /// </summary>
        public static List<StaffModel> QueryStaffList(StaffModel model, UserSession userSession)
        {
            return QueryStaff(model, userSession, " and s.FFORBIDSTATUS=0");
        }

        /// <summary>
        /// 员工下拉条件（ID、名称），可按岗位编码、名称过滤
        /// </summary>
        public static List<ConditonModel> QueryStaffList_Conditon(StaffModel model, UserSession userSession)
        {
            // The exists subquery lets a staff with several posts appear once.
            StringBuilder sql = new StringBuilder("select s.FID Id,s.FNAME Name from T_BD_STAFF s where s.FFORBIDSTATUS=0");
            if (!string.IsNullOrWhiteSpace(model.PostNumber))
            {
                sql.Append(" and exists(select 1 from T_BD_STAFF_POST p where p.FSTAFFID=s.FID and p.FPOSTNUMBER=@PostNumber)");
            }
            if (!string.IsNullOrWhiteSpace(model.Name))
            {
                sql.Append(" and s.FNAME like @Name");
            }
            sql.Append(" order by s.FID");
            // The name is wrapped in % for a contains match; the parameter is only referenced when
            // Name is non-blank.
            return Transformation.DataTableToList<ConditonModel>(SqlHelper.Query(sql.ToString(),
                new SqlParameter("@PostNumber", model.PostNumber ?? ""), new SqlParameter("@Name", "%" + model.Name + "%")).Tables[0]);
        }

        /// <summary>
        /// The extra filter is appended directly after "1=1", so callers pass it with a leading "
        /// and".
        /// </summary>
        private static List<StaffModel> QueryStaff(StaffModel model, UserSession userSession, string where)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendFormat("select {0} from T_BD_STAFF s left join T_BD_STOCK st on s.FCOMPANY=st.FID where 1=1{1}", StaffFields, where);
            // A null Id compares as false, so no id filter is added.
            if (model.Id > 0)
            {
                sql.Append(" and s.FID=@Id");
            }
            if (!string.IsNullOrWhiteSpace(model.Name))
            {
                sql.Append(" and s.FNAME like @Name");
            }
            if (userSession != null && !string.IsNullOrWhiteSpace(userSession.AllCompany) && userSession.AllCompany != "-1")
            {
                // Staff with no company list are visible to everyone; otherwise && keeps staff
                // sharing at least one company. Example: FNCOMPANY "2,5" and AllCompany "1,2,3"
                // overlap on 2, so the staff is included.
                sql.Append(" and (coalesce(s.FNCOMPANY,'')='' or string_to_array(s.FNCOMPANY,',') && string_to_array(@AllCompany,','))");
            }
            sql.Append(" order by s.FID");
            return Transformation.DataTableToList<StaffModel>(SqlHelper.Query(sql.ToString(),
                new SqlParameter("@Id", model.Id ?? 0), new SqlParameter("@Name", "%" + model.Name + "%"),
                new SqlParameter("@AllCompany", userSession == null ? "" : userSession.AllCompany ?? "")).Tables[0]);
        }

        /// <summary>
        /// Unlike DataTableExtensions.CopyToDataTable, which throws on an empty row set, this
        /// returns a schema-only clone filled with the imported rows, possibly none.
        /// </summary>
        private static DataTable CopyToDataTableOrEmpty(this DataRow[] rows, DataTable source)
        {
            DataTable dt = source.Clone();
            foreach (DataRow row in rows)
            {
                dt.ImportRow(row);
            }
            return dt;
        }

        /// <summary>
        /// 新增员工及其岗位；登录名不能重复
        /// </summary>
        public static bool AddStaff(StaffModel model)
        {
            // Login names must be unique; a duplicate throws instead of returning false.
            if (SqlHelper.Query("select 1 from T_BD_STAFF where FNAME=@Name", new SqlParameter("@Name", model.Name ?? "")).Tables[0].Rows.Count > 0)
            {
                throw new Exception(string.Format("登录名{0}已存在", model.Name));
            }
            // returning FID yields the new staff id as the single cell of the result table.
            DataTable dt = SqlHelper.Query(@"insert into T_BD_STAFF(FNAME,FPWD,FWEIXINNO,FCOMPANY,FNCOMPANY,FCOUNTRY,FCREATERID,FCREATEDATE)
                values(@Name,@Pwd,@WeiXinNo,@Company,@NCompany,@Country,@CreaterId,now()) returning FID",
                new SqlParameter("@Name", model.Name), new SqlParameter("@Pwd", model.Pwd), new SqlParameter("@WeiXinNo", model.WeiXinNo),
                new SqlParameter("@Company", (object)model.Company ?? DBNull.Value), new SqlParameter("@NCompany", model.NCompany),
                new SqlParameter("@Country", model.Country), new SqlParameter("@CreaterId", (object)(int?)model.CreaterId ?? DBNull.Value)).Tables[0];
            // For a new staff the delete inside SavePost removes nothing; a null Post list inserts
            // no posts.
            SavePost(Convert.ToInt64(dt.Rows[0][0]), model.Post);
            return true;
        }

        /// <summary>
        /// 修改员工信息（给了的字段才改；给了岗位则替换岗位）
        /// </summary>
        public static bool ModifyStaff(StaffModel model)
        {
            // Modifier and modify date are always set; other columns only when given.
            StringBuilder sql = new StringBuilder("update T_BD_STAFF set FMODIFIERID=@ModifierId,FMODIFYDATE=now()");
            // Name and Pwd are skipped when blank, while WeiXinNo, Company, NCompany and Country
            // are skipped only when null, so an empty string clears those text columns.
            if (!string.IsNullOrWhiteSpace(model.Name)) sql.Append(",FNAME=@Name");
            if (!string.IsNullOrWhiteSpace(model.Pwd)) sql.Append(",FPWD=@Pwd");
            if (model.WeiXinNo != null) sql.Append(",FWEIXINNO=@WeiXinNo");
            if (model.Company != null) sql.Append(",FCOMPANY=@Company");
            if (model.NCompany != null) sql.Append(",FNCOMPANY=@NCompany");
            if (model.Country != null) sql.Append(",FCOUNTRY=@Country");
            sql.Append(" where FID=@Id");
            int m = SqlHelper.ExecuteSQL(sql.ToString(), new SqlParameter("@ModifierId", (object)(int?)model.ModifierId ?? DBNull.Value),
                new SqlParameter("@Name", model.Name ?? ""), new SqlParameter("@Pwd", model.Pwd ?? ""), new SqlParameter("@WeiXinNo", model.WeiXinNo ?? ""),
                new SqlParameter("@Company", model.Company ?? 0), new SqlParameter("@NCompany", model.NCompany ?? ""),
                new SqlParameter("@Country", model.Country ?? ""), new SqlParameter("@Id", model.Id ?? 0));
            // Posts are replaced only when the staff row was updated and a Post list was passed;
            // an empty list removes all posts.
            if (m > 0 && model.Post != null)
            {
                SavePost(model.Id.Value, model.Post);
            }
            return m > 0;
        }

        private static void SavePost(long staffId, List<StaffPostModel> posts)
        {
            // All existing posts are deleted first, so the following inserts make up the staff's
            // complete post set; delete and inserts go as one batch.
            StringBuilder sql = new StringBuilder(string.Format("delete from T_BD_STAFF_POST where FSTAFFID={0};", staffId));
            foreach (StaffPostModel post in posts ?? new List<StaffPostModel>())
            {
                // Single quotes are doubled so post text containing a quote stays inside its
                // literal.
                sql.AppendFormat("insert into T_BD_STAFF_POST(FSTAFFID,FPOSTNUMBER,FPOSTNAME) values({0},'{1}','{2}');", staffId,
                    (post.PostNumber ?? "").Replace("'", "''"), (post.PostName ?? "").Replace("'", "''"));
            }
            SqlHelper.ExecuteSQL(sql.ToString());
        }

        /// <summary>
        /// 修改员工登录密码
        /// </summary>
        public static bool ModifyStaffPassword(StaffModel model)
        {
            // The password is stored exactly as passed in.
            return SqlHelper.ExecuteSQL("update T_BD_STAFF set FPWD=@Pwd,FMODIFIERID=@ModifierId,FMODIFYDATE=now() where FID=@Id",
                new SqlParameter("@Pwd", model.Pwd), new SqlParameter("@ModifierId", (object)(int?)model.ModifierId ?? DBNull.Value),
                new SqlParameter("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 禁用、反禁用员工
        /// </summary>
        public static bool ForbiddenStaff(UserSession userSession, ForbiddenModel model)
        {
            long idValue;
            // Entries that are not whole numbers are dropped. Example: "3, x,7" leaves "3" and
            // "7", and only these reach the in-list.
            List<string> ids = (model.Ids ?? "").Split(',').Select(p => p.Trim()).Where(p => long.TryParse(p, out idValue)).ToList();
            if (ids.Count == 0)
            {
                return false;
            }
            string sql = string.Format("update T_BD_STAFF set FFORBIDSTATUS=@ForbidStatus,FMODIFIERID=@ModifierId,FMODIFYDATE=now() where FID in ({0})", string.Join(",", ids));
            // Returns true when at least one staff row changed.
            return SqlHelper.ExecuteSQL(sql, new SqlParameter("@ForbidStatus", model.ForbidStatus), new SqlParameter("@ModifierId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 查询客户的会员信息，没有该客户时返回空的客户
        /// </summary>
        public static CustomerModel QueryMembership(long customerId)
        {
            // Only cards active now (begin at or before now, end at or after now) are joined; the
            // left joins keep a customer without an active card, and ordering by end date with
            // limit 1 picks the active card ending last.
            string sql = @"select c.FID Id,c.FID::varchar CustomerId,c.FNAME Name,c.FTEL Tel,m.FNAME MemberCardName,cc.FENDDATE MemberEndDate
                from T_BD_CUSTOMER c left join T_BD_CUSTOMER_CARD cc on cc.FCUSTOMERID=c.FID and cc.FBEGDATE<=now() and cc.FENDDATE>=now()
                left join T_BD_MEMBERCARDINFO m on cc.FMEMBERCARDID=m.FID where c.FID=@Id order by cc.FENDDATE desc limit 1";
            // An unknown customer id yields a new empty CustomerModel instead of null.
            return Transformation.DataTableToList<CustomerModel>(SqlHelper.Query(sql, new SqlParameter("@Id", customerId)).Tables[0]).FirstOrDefault() ?? new CustomerModel();
        }

        /// <summary>
        /// 查询销售员所属公司
        /// </summary>
        public static List<StaffCompanyInfoModel> QueryStaffCompany(StaffCompanyInfoModel model)
        {
            return QueryStaffCompany(model, " and s.FID=@StaffId");
        }

        /// <summary>
        /// 查询全部员工所属公司（可按公司过滤）
        /// </summary>
        public static List<StaffCompanyInfoModel> QueryStaffCompanyList(StaffCompanyInfoModel model)
        {
            // A CompanyId of zero or null lists all staff without a company filter.
            return QueryStaffCompany(model, model.CompanyId > 0 ? " and c.FID=@CompanyId" : "");
        }

        private static List<StaffCompanyInfoModel> QueryStaffCompany(StaffCompanyInfoModel model, string where)
        {
            // Each company id in a staff's comma list becomes its own row, and both staff and
            // company must be non-forbidden. Example: FNCOMPANY "1,4" gives two rows.
            string sql = string.Format(@"select s.FID StaffId,c.FID CompanyId,c.FNAME CompanyName,c.FSHORTNAME ShortName
                from T_BD_STAFF s join T_BD_COMPANY c on c.FID::varchar=any(string_to_array(s.FNCOMPANY,','))
                where s.FFORBIDSTATUS=0 and c.FFORBIDSTATUS=0{0} order by s.FID,c.FID", where);
            return Transformation.DataTableToList<StaffCompanyInfoModel>(SqlHelper.Query(sql,
                new SqlParameter("@StaffId", model.StaffId ?? 0), new SqlParameter("@CompanyId", model.CompanyId ?? 0)).Tables[0]);
        }

        /// <summary>
        /// 忘记密码：账号不存在返回 -1，没有手机号返回 -2，否则返回手机号
        /// </summary>
        public static string ForgotPassword(CustomerModel model)
        {
            // If several active customers share the name, the first returned row is used.
            DataTable dt = SqlHelper.Query("select FTEL from T_BD_CUSTOMER where FNAME=@Name and FFORBIDSTATUS=0", new SqlParameter("@Name", model.Name ?? "")).Tables[0];
            if (dt.Rows.Count == 0)
            {
                return "-1";
            }
            string tel = dt.Rows[0][0] as string;
            // The codes "-1" and "-2" come back as strings in the same return value as the phone
            // number.
            return string.IsNullOrWhiteSpace(tel) ? "-2" : tel;
        }

        /// <summary>
        /// 忘记密码后修改密码，返回修改的行数
        /// </summary>
        public static int UpdatePWD(CustomerModel model)
        {
            // Returns 0 when the name is unknown or the customer is forbidden.
            return SqlHelper.ExecuteSQL("update T_BD_CUSTOMER set FPWD=@Pwd where FNAME=@Name and FFORBIDSTATUS=0",
                new SqlParameter("@Pwd", model.Pwd ?? ""), new SqlParameter("@Name", model.Name ?? ""));
        }
    }
}
