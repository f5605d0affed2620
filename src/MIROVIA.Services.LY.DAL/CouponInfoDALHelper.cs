/*
 * Reads and writes coupon definitions and the coupons customers have received. Inserts and partial
 * updates share one parameter builder, so both statements bind the same named coupon fields. Batch
 * delete, audit and forbid calls turn the Id collection into an inline list through
 * BaseDataDALHelper.IdList, and return false without touching the database when that list is
 * empty. Queries add optional filters to a fixed SELECT and map the first result table to model
 * lists through Transformation.DataTableToList.
 */
using System.Collections.Generic;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 优惠券
    /// </summary>
    public static class CouponInfoDALHelper
    {
        /// <summary>
        /// 新增优惠券（未审核）
        /// </summary>
        public static bool AddCoupon(CouponInfoModel model)
        {
            // Amount and MinAmount are stored as 0 when not given; other missing fields are stored
            // as null. The method returns true when at least one row was inserted.
            return SqlHelper.ExecuteSQL(@"insert into T_BD_COUPONINFO(Name,Amount,MinAmount,ClaimantLimit,CouponCode,ApplyType,SpecifyCustomer,Quantity,BeginDate,EndDate,CreaterId)
                values(@Name,coalesce(@Amount,0),coalesce(@MinAmount,0),@ClaimantLimit,@CouponCode,@ApplyType,@SpecifyCustomer,@Quantity,@BeginDate,@EndDate,@CreaterId)",
                Parameters(model, BaseDataDALHelper.P("@CreaterId", model.CreaterId))) > 0;
        }

        /// <summary>
        /// 修改优惠券：只改传入的字段（追加指定客户也走这里）
        /// </summary>
        public static bool ModifyCoupon(CouponInfoModel model)
        {
            // Each coalesce(@X, X) keeps the stored value when the parameter is null, so callers
            // send only the fields to change; a field cannot be cleared to null this way.
            // ModifierId is always overwritten and ModifyDate is set to now(). A null Id is sent
            // as 0, and the result is false when no row has that Id.
            return SqlHelper.ExecuteSQL(@"update T_BD_COUPONINFO set Name=coalesce(@Name,Name),Amount=coalesce(@Amount,Amount),MinAmount=coalesce(@MinAmount,MinAmount),
                ClaimantLimit=coalesce(@ClaimantLimit,ClaimantLimit),CouponCode=coalesce(@CouponCode,CouponCode),ApplyType=coalesce(@ApplyType,ApplyType),
                SpecifyCustomer=coalesce(@SpecifyCustomer,SpecifyCustomer),Quantity=coalesce(@Quantity,Quantity),BeginDate=coalesce(@BeginDate,BeginDate),
                EndDate=coalesce(@EndDate,EndDate),ModifierId=@ModifierId,ModifyDate=now() where Id=@Id",
                Parameters(model, BaseDataDALHelper.P("@ModifierId", model.ModifierId), BaseDataDALHelper.P("@Id", model.Id ?? 0))) > 0;
        }

        /// <summary>
        /// 删除优惠券（已有客户领取的不删）
        /// </summary>
        public static bool DeleteCoupon(BatchCouponInfoModel model)
        {
            string ids = BaseDataDALHelper.IdList(model.Ids);
            // The not-exists guard leaves any coupon that has at least one row in
            // T_BD_CUSTOMER_COUPON. Because the result is true when at least one row is deleted,
            // asking for Ids 1,2 where only 2 was received deletes only 2 and still returns true.
            return ids != "" && SqlHelper.ExecuteSQL(string.Format("delete from T_BD_COUPONINFO where Id in ({0}) and not exists(select 1 from T_BD_CUSTOMER_COUPON where FCOUPONID=T_BD_COUPONINFO.Id)", ids)) > 0;
        }

        /// <summary>
        /// 查询优惠券（可按Id、名称、兑换码、领取方式、审核状态），带已领取数
        /// </summary>
        public static List<CouponInfoModel> QueryCoupon(CouponInfoModel model, UserSession userSession)
        {
            // ReceivedCount counts the customer-coupon rows for each coupon and is cast to int.
            // The dates come back as formatted strings. "where 1=1" lets every filter below start
            // with " and".
            StringBuilder sql = new StringBuilder(@"select c.Id,c.Name,c.Amount,c.MinAmount,c.ClaimantLimit,c.CouponCode,c.ApplyType,c.SpecifyCustomer,c.Quantity,
                to_char(c.BeginDate,'YYYY-MM-DD HH24:MI:SS') BeginDate,to_char(c.EndDate,'YYYY-MM-DD HH24:MI:SS') EndDate,c.AuditStatus,c.CreaterId,c.ModifierId,
                to_char(c.ModifyDate,'YYYY-MM-DD HH24:MI:SS') ModifyDate,(select count(1) from T_BD_CUSTOMER_COUPON r where r.FCOUPONID=c.Id)::int ReceivedCount
                from T_BD_COUPONINFO c where 1=1");
            // A null or zero Id fails the > 0 test, so no Id filter is added.
            if (model.Id > 0) sql.AppendFormat(" and c.Id={0}", model.Id);
            // Text values are placed directly into the SQL, so each single quote is doubled to
            // keep the string literal closed. Name matches as a substring.
            if (!string.IsNullOrWhiteSpace(model.Name)) sql.AppendFormat(" and c.Name like '%{0}%'", model.Name.Replace("'", "''"));
            if (!string.IsNullOrWhiteSpace(model.CouponCode)) sql.AppendFormat(" and c.CouponCode='{0}'", model.CouponCode.Replace("'", "''"));
            if (!string.IsNullOrWhiteSpace(model.ClaimantLimit)) sql.AppendFormat(" and c.ClaimantLimit='{0}'", model.ClaimantLimit.Replace("'", "''"));
            // AuditStatus filters on any value it holds, including 0, and only a null status skips
            // the filter.
            if (model.AuditStatus.HasValue) sql.AppendFormat(" and c.AuditStatus={0}", model.AuditStatus);
            sql.Append(" order by c.Id desc");
            return Transformation.DataTableToList<CouponInfoModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 审核/反审核优惠券
        /// </summary>
        public static bool AuditCoupon(UserSession userSession, AuditCouponModel model)
        {
            string ids = BaseDataDALHelper.IdList(model.Ids);
            // Every listed coupon gets the requested AuditStatus, so this one statement both
            // audits and reverses an audit. The session user is recorded as the modifier.
            return ids != "" && SqlHelper.ExecuteSQL(string.Format("update T_BD_COUPONINFO set AuditStatus=@AuditStatus,ModifierId=@UserId,ModifyDate=now() where Id in ({0})", ids),
                BaseDataDALHelper.P("@AuditStatus", model.AuditStatus), BaseDataDALHelper.P("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 发放记录（客户领取的优惠券）
        /// </summary>
        public static List<ReceivedCouponModel> QueryReceivedCoupon(ReceivedCouponModel model, UserSession userSession)
        {
            // Left joins keep a received row even when its coupon or customer row is missing;
            // CouponName or CustomerName is then null.
            StringBuilder sql = new StringBuilder(@"select r.FID Id,r.FCOUPONID CouponId,c.Name CouponName,r.FCUSTOMERID CustomerId,cu.FNAME CustomerName,r.FWAYBILLID WaybillId,
                r.FFORBIDSTATUS ForbidStatus,to_char(r.FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') CreateDate
                from T_BD_CUSTOMER_COUPON r left join T_BD_COUPONINFO c on r.FCOUPONID=c.Id left join T_BD_CUSTOMER cu on r.FCUSTOMERID=cu.FID where 1=1");
            // CouponId and CustomerId filters apply only when they are above zero.
            if (model.CouponId > 0) sql.AppendFormat(" and r.FCOUPONID={0}", model.CouponId);
            if (model.CustomerId > 0) sql.AppendFormat(" and r.FCUSTOMERID={0}", model.CustomerId);
            sql.Append(" order by r.FID desc");
            return Transformation.DataTableToList<ReceivedCouponModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 作废/反作废客户领取的优惠券（已用于运单的不改）
        /// </summary>
        public static bool CancelCustomerCoupon(UserSession userSession, ForbiddenModel model)
        {
            string ids = BaseDataDALHelper.IdList(model.Ids);
            // Only rows whose FWAYBILLID is null or 0 change status, so a coupon already used on a
            // waybill keeps its current status. The result is true when any row changed.
            return ids != "" && SqlHelper.ExecuteSQL(string.Format("update T_BD_CUSTOMER_COUPON set FFORBIDSTATUS=@ForbidStatus where FID in ({0}) and coalesce(FWAYBILLID,0)=0", ids),
                BaseDataDALHelper.P("@ForbidStatus", model.ForbidStatus)) > 0;
        }

        /// <summary>
        /// 客户的优惠券（可只查未使用、未作废、未过期的）
        /// </summary>
        public static List<CustomerCouponDetailsModel> QueryCouponbyCustomer(CustomerCouponDetailsModel model, UserSession userSession)
        {
            // The inner join drops received rows whose coupon no longer exists.
            StringBuilder sql = new StringBuilder(@"select r.FCUSTOMERID CustomerId,r.FID CustomerCouponID,r.FCOUPONID CouponId,c.Name,c.Amount,c.MinAmount,
                to_char(c.EndDate,'YYYY-MM-DD HH24:MI:SS') EndDate,r.FWAYBILLID WaybillId
                from T_BD_CUSTOMER_COUPON r join T_BD_COUPONINFO c on r.FCOUPONID=c.Id where r.FCUSTOMERID=@CustomerId");
            // UnUsed keeps coupons that are not on a waybill, have FFORBIDSTATUS 0, and have not
            // expired. A null EndDate counts as never expiring, and a coupon whose EndDate was
            // yesterday is excluded.
            if (model.UnUsed) sql.Append(" and coalesce(r.FWAYBILLID,0)=0 and r.FFORBIDSTATUS=0 and (c.EndDate is null or c.EndDate>=now())");
            sql.Append(" order by r.FID desc");
            // A null CustomerId is sent as 0.
            return Transformation.DataTableToList<CustomerCouponDetailsModel>(SqlHelper.Query(sql.ToString(), BaseDataDALHelper.P("@CustomerId", (int)(model.CustomerId ?? 0))).Tables[0]);
        }

        /// <summary>
        /// Builds the ten coupon-field parameters that AddCoupon and ModifyCoupon share. BeginDate
        /// and EndDate are first passed through ActivityDALHelper.Date.
        /// </summary>
        private static System.Data.SqlClient.SqlParameter[] Parameters(CouponInfoModel model, params System.Data.SqlClient.SqlParameter[] more)
        {
            List<System.Data.SqlClient.SqlParameter> list = new List<System.Data.SqlClient.SqlParameter>
            {
                BaseDataDALHelper.P("@Name", model.Name), BaseDataDALHelper.P("@Amount", model.Amount), BaseDataDALHelper.P("@MinAmount", model.MinAmount),
                BaseDataDALHelper.P("@ClaimantLimit", model.ClaimantLimit), BaseDataDALHelper.P("@CouponCode", model.CouponCode), BaseDataDALHelper.P("@ApplyType", model.ApplyType),
                BaseDataDALHelper.P("@SpecifyCustomer", model.SpecifyCustomer), BaseDataDALHelper.P("@Quantity", model.Quantity),
                BaseDataDALHelper.P("@BeginDate", ActivityDALHelper.Date(model.BeginDate)), BaseDataDALHelper.P("@EndDate", ActivityDALHelper.Date(model.EndDate))
            };
            // Statement-specific parameters come after the shared ones: @CreaterId for the insert,
            // and @ModifierId and @Id for the update. Their names must match the placeholders in
            // the SQL.
            list.AddRange(more);
            return list.ToArray();
        }
    }
}
