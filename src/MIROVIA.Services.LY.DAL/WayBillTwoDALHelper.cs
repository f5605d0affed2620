/*
 * Keeps intercept records for waybills in T_SAL_INTERCEPTWAYBILL: adding them, listing them with
 * filters, reading their images, deleting them and editing them. Adding a record looks up each
 * typed waybill number in T_SAL_WAYBILL. It writes one row with Status 0 for each number that has
 * no open intercept. Each failed number adds a message and the loop moves on to the next number.
 * The listing builds its SQL step by step, passing one StringBuilder and one shared parameter list
 * to each CommonDALHelper.AddFilter call. Delete and remark updates turn their Ids text into an IN
 * list through CommonDALHelper.IdList.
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
    /// 运单二类：拦截运单
    /// </summary>
    public static class WayBillTwoDALHelper
    {
        /// <summary>
        /// 拦截运单录入：运单号可多个，逐个录入；运单不存在或已在拦截中的计为失败
        /// </summary>
        public static InterceptWaybillResult InsertInterceptWaybill(UserSession session, InterceptWaybillModel interceptWaybillModel)
        {
            InterceptWaybillResult dalReturn = new InterceptWaybillResult();
            List<string> failMsg = new List<string>();
            // A null input becomes empty. The text is split on ASCII and full-width commas,
            // spaces, line breaks and tabs, then empty pieces and repeats are dropped. For
            // example, "A1, A1，B2\nC3" gives A1, B2, C3.
            string[] numbers = (interceptWaybillModel.WayBillNumber ?? "").Split(new[] { ',', '，', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
            if (numbers.Length == 0)
            {
                // With no numbers, the loop never runs, so the result is false with failCount 1
                // and nothing is inserted.
                failMsg.Add("请输入运单号");
            }
            foreach (string number in numbers)
            {
                // One query per number returns the waybill FID and how many of its intercept rows
                // are still at Status 0. If several waybills share the number, ordering by FID
                // with limit 1 takes the lowest FID.
                DataTable dt = SqlHelper.Query(@"select w.FID,(select count(1) from T_SAL_INTERCEPTWAYBILL i where i.WayBillId=w.FID and i.Status=0) Intercepting
                    from T_SAL_WAYBILL w where w.FNUMBER=@Number order by w.FID limit 1", new SqlParameter("@Number", number)).Tables[0];
                if (dt.Rows.Count == 0)
                {
                    failMsg.Add(string.Format("{0}：运单不存在", number));
                    continue;
                }
                // Older rows with another status do not block a new entry. Only an open (Status 0)
                // intercept makes this number fail.
                if (dt.Rows[0]["Intercepting"].ToInt() > 0)
                {
                    failMsg.Add(string.Format("{0}：运单已在拦截中", number));
                    continue;
                }
                // No transaction is opened here, so rows already inserted for earlier numbers stay
                // if a later insert throws. Null text fields are stored as empty strings, and the
                // session user is recorded as the creator.
                SqlHelper.ExecuteSQL("insert into T_SAL_INTERCEPTWAYBILL(WayBillId,WayBillNumber,Reason,ImageUrl,Remark,Status,CreaterId) values(@WayBillId,@Number,@Reason,@ImageUrl,@Remark,0,@UserId)",
                    new SqlParameter("@WayBillId", dt.Rows[0]["FID"].ToInt()), new SqlParameter("@Number", number), new SqlParameter("@Reason", interceptWaybillModel.Reason ?? ""),
                    new SqlParameter("@ImageUrl", interceptWaybillModel.ImageUrl ?? ""), new SqlParameter("@Remark", interceptWaybillModel.Remark ?? ""), new SqlParameter("@UserId", session.UserId));
            }
            // The count is of messages, not numbers. With three numbers where one is unknown,
            // failCount is 1 and result is false, yet two rows were written.
            dalReturn.failCount = failMsg.Count;
            dalReturn.failMsg = string.Join("；", failMsg);
            dalReturn.result = failMsg.Count == 0;
            return dalReturn;
        }

        /// <summary>
        /// 拦截运单查询：运单号（模糊）、原因（模糊）、状态、录入日期
        /// </summary>
        public static List<InterceptWaybillModel> QueryInterceptWaybill(UserSession session, InterceptWaybillModel interceptWaybillModel)
        {
            // The left joins keep intercept rows whose waybill, customer or creator no longer
            // matches, with null names. The dates come back as text. The "where 1=1" lets every
            // filter be appended as an extra condition.
            StringBuilder sql = new StringBuilder(@"select i.Id,i.WayBillId,i.WayBillNumber,i.Reason,i.ImageUrl,i.Remark,i.Status,c.FNAME CustomerName,s.FNAME CreaterName,
                to_char(i.CreateDate,'YYYY-MM-DD HH24:MI:SS') CreateDate,to_char(i.ModifyDate,'YYYY-MM-DD HH24:MI:SS') ModifyDate
                from T_SAL_INTERCEPTWAYBILL i left join T_SAL_WAYBILL w on w.FID=i.WayBillId left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID left join T_BD_STAFF s on s.FID=i.CreaterId where 1=1");
            List<SqlParameter> parameters = new List<SqlParameter>();
            CommonDALHelper.AddFilter(sql, parameters, "i.Id", interceptWaybillModel.Id);
            CommonDALHelper.AddFilter(sql, parameters, "i.WayBillNumber", interceptWaybillModel.WayBillNumber, "like");
            CommonDALHelper.AddFilter(sql, parameters, "i.Reason", interceptWaybillModel.Reason, "like");
            CommonDALHelper.AddFilter(sql, parameters, "i.Status", interceptWaybillModel.Status);
            // Blank date strings pass null instead of a parsed date. The end date has one day
            // added and is compared with "<", so records created at any time on the end day are
            // included.
            CommonDALHelper.AddFilter(sql, parameters, "i.CreateDate", string.IsNullOrWhiteSpace(interceptWaybillModel.StartDate) ? (object)null : interceptWaybillModel.StartDate.ToDate(), ">=");
            CommonDALHelper.AddFilter(sql, parameters, "i.CreateDate", string.IsNullOrWhiteSpace(interceptWaybillModel.EndDate) ? (object)null : interceptWaybillModel.EndDate.ToDate().AddDays(1), "<");
            // Newest records first, by Id.
            sql.Append(" order by i.Id desc");
            return CommonDALHelper.QueryList<InterceptWaybillModel>(sql.ToString(), parameters);
        }

        /// <summary>
        /// 图片查看：拦截记录的运单号与图片地址列表
        /// </summary>
        public static SeeImageModel SeeImage(UserSession session, SeeImageModel seeImageModel)
        {
            // A null Id is queried as Id 0, which finds no row and throws.
            DataTable dt = SqlHelper.Query("select Id,WayBillNumber,ImageUrl from T_SAL_INTERCEPTWAYBILL where Id=@Id", new SqlParameter("@Id", seeImageModel.Id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("拦截记录不存在");
            }
            return new SeeImageModel
            {
                Id = seeImageModel.Id,
                WayBillNumber = dt.Rows[0]["WayBillNumber"].ToString(),
                Images = dt.Rows[0]["ImageUrl"].ToString().Split(',').Select(u => u.Trim()).Where(u => u != "").ToList()
            };
        }

        /// <summary>
        /// 删除拦截记录（Ids 逗号分隔，或 Id）
        /// </summary>
        public static InterceptWaybillResult DeletInterceptWaybill(UserSession session, InterceptWaybillModel interceptWaybillModel)
        {
            // Both the Ids text and the single Id go to IdList. A null Id turns into an empty
            // string through Nullable ToString.
            string ids = CommonDALHelper.IdList(new[] { interceptWaybillModel.Ids, interceptWaybillModel.Id.ToString() });
            // Result is true when at least one row was deleted.
            return new InterceptWaybillResult { result = SqlHelper.ExecuteSQL(string.Format("delete from T_SAL_INTERCEPTWAYBILL where Id in ({0})", ids)) > 0 };
        }

        /// <summary>
        /// 修改拦截记录：原因、图片、状态（0 拦截中，1 已解除）
        /// </summary>
        public static InterceptWaybillResult ModifyInterceptWaybill(UserSession session, InterceptWaybillModel interceptWaybillModel)
        {
            // coalesce keeps the stored value for Reason, ImageUrl or Status when that field is
            // passed as null, so callers send only what changes. An empty string is not null and
            // does overwrite. Remark is not touched here. The modifier and modify time are always
            // set.
            int count = SqlHelper.ExecuteSQL(@"update T_SAL_INTERCEPTWAYBILL set Reason=coalesce(@Reason,Reason),ImageUrl=coalesce(@ImageUrl,ImageUrl),Status=coalesce(@Status,Status),
                ModifierId=@UserId,ModifyDate=now() where Id=@Id", new SqlParameter("@Reason", (object)interceptWaybillModel.Reason ?? DBNull.Value),
                new SqlParameter("@ImageUrl", (object)interceptWaybillModel.ImageUrl ?? DBNull.Value), new SqlParameter("@Status", (object)interceptWaybillModel.Status ?? DBNull.Value),
                new SqlParameter("@UserId", session.UserId), new SqlParameter("@Id", interceptWaybillModel.Id ?? 0));
            // False when no row has the Id; a null Id is sent as 0.
            return new InterceptWaybillResult { result = count > 0 };
        }

        /// <summary>
        /// 修改拦截备注（Ids 逗号分隔）
        /// </summary>
        public static InterceptWaybillResult UpdateWaybillRemark(UserSession session, UpdateWaybillRemark updateWaybillRemark)
        {
            // The same remark is written to every listed record. A null remark is stored as an
            // empty string. Result is true if any row changed.
            int count = SqlHelper.ExecuteSQL(string.Format("update T_SAL_INTERCEPTWAYBILL set Remark=@Remark,ModifierId=@UserId,ModifyDate=now() where Id in ({0})", CommonDALHelper.IdList(new[] { updateWaybillRemark.Ids })),
                new SqlParameter("@Remark", updateWaybillRemark.Remark ?? ""), new SqlParameter("@UserId", session.UserId));
            return new InterceptWaybillResult { result = count > 0 };
        }
    }
}
