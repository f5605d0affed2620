/*
 * Manages member card definitions in T_BD_MEMBERCARDINFO and the cards given to customers in
 * T_BD_CUSTOMER_CARD. Both card queries use Query, which adds each card's count of distinct
 * customers whose card has not yet ended, and which takes an extra where fragment to keep only
 * enabled cards. Giving a card first checks that the card is enabled and the customer exists. It
 * then inserts a period starting at the later of now and the customer's latest end date for that
 * card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 会员卡
    /// </summary>
    public static class MemberCardInfoDALHelper
    {
        /// <summary>
        /// 新增会员卡
        /// </summary>
        public static bool AddMemberCard(MemberCardInfoModel model)
        {
            return SqlHelper.ExecuteSQL("insert into T_BD_MEMBERCARDINFO(FNUMBER,FNAME,FDISCOUNT,FVALIDMONTHS,FCREATERID) values(@Number,@Name,@Discount,@ValidMonths,@CreaterId)",
                BaseDataDALHelper.P("@Number", model.Number), BaseDataDALHelper.P("@Name", model.Name), BaseDataDALHelper.P("@Discount", model.Discount),
                BaseDataDALHelper.P("@ValidMonths", model.ValidMonths), BaseDataDALHelper.P("@CreaterId", model.CreaterId)) > 0;
        }

        /// <summary>
        /// 修改会员卡
        /// </summary>
        public static bool ModifyMemberCard(MemberCardInfoModel model)
        {
            return SqlHelper.ExecuteSQL(@"update T_BD_MEMBERCARDINFO set FNUMBER=@Number,FNAME=@Name,FDISCOUNT=@Discount,FVALIDMONTHS=@ValidMonths,
                FMODIFIERID=@ModifierId,FMODIFYDATE=now() where FID=@Id",
                BaseDataDALHelper.P("@Number", model.Number), BaseDataDALHelper.P("@Name", model.Name), BaseDataDALHelper.P("@Discount", model.Discount),
                BaseDataDALHelper.P("@ValidMonths", model.ValidMonths), BaseDataDALHelper.P("@ModifierId", model.ModifierId), BaseDataDALHelper.P("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 查询会员卡（含禁用的，带持卡客户数）
        /// </summary>
        public static List<MemberCardInfoModel> QueryMemberCard(MemberCardInfoModel model, UserSession userSession)
        {
            // An empty extra filter returns enabled and disabled cards alike.
            return Query(model, "");
        }

        /// <summary>
        /// 查询可用的会员卡（未禁用）
        /// </summary>
        public static List<MemberCardInfoModel> QueryMemberCard_YDAPI(MemberCardInfoModel model, UserSession userSession)
        {
            // FFORBIDSTATUS=0 keeps only cards that are not disabled.
            return Query(model, " and m.FFORBIDSTATUS=0");
        }

        /// <summary>
        /// The where fragment is appended directly after "1=1", so it must be empty or begin with "
        /// and ".
        /// </summary>
        private static List<MemberCardInfoModel> Query(MemberCardInfoModel model, string where)
        {
            StringBuilder sql = new StringBuilder(@"select m.FID Id,m.FNUMBER Number,m.FNAME Name,m.FDISCOUNT Discount,m.FVALIDMONTHS ValidMonths,m.FFORBIDSTATUS ForbidStatus,
                (select count(distinct c.FCUSTOMERID) from T_BD_CUSTOMER_CARD c where c.FMEMBERCARDID=m.FID and c.FENDDATE>=now())::int CustomerCount
                from T_BD_MEMBERCARDINFO m where 1=1" + where);
            // Id is matched exactly, Name as a substring and Number exactly; single quotes are
            // doubled inside the literals.
            if (model.Id > 0) sql.AppendFormat(" and m.FID={0}", model.Id);
            if (!string.IsNullOrWhiteSpace(model.Name)) sql.AppendFormat(" and m.FNAME like '%{0}%'", model.Name.Replace("'", "''"));
            if (!string.IsNullOrWhiteSpace(model.Number)) sql.AppendFormat(" and m.FNUMBER='{0}'", model.Number.Replace("'", "''"));
            sql.Append(" order by m.FID");
            return Transformation.DataTableToList<MemberCardInfoModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 禁用/反禁用会员卡
        /// </summary>
        public static bool ForbiddenMemberCard(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            return BaseDataDALHelper.Forbidden("T_BD_MEMBERCARDINFO", "FID", userSession, forbiddenModel);
        }

        /// <summary>
        /// 赠送客户会员卡：从客户现有同卡的到期日（未到期时）或今天起，加上卡的有效月数
        /// </summary>
        public static bool GiveMemberCard(CustomerMemberCardModel model)
        {
            // Reuses Query with the enabled-only filter, so a disabled card is reported the same
            // way as a missing one.
            MemberCardInfoModel card = Query(new MemberCardInfoModel { Id = model.MemberCardId ?? 0 }, " and m.FFORBIDSTATUS=0").FirstOrDefault();
            // The positive-Id check is needed because Id 0 adds no filter in Query, which would
            // return the first of all cards.
            if (card == null || !(model.MemberCardId > 0))
            {
                throw new Exception("会员卡不存在或已禁用");
            }
            // The same guard applies to the customer: a null Id becomes 0, and the explicit
            // positive check rejects it whatever QueryCustomer returns for 0.
            if (CustomerDALHelper.QueryCustomer(new CustomerModel { Id = model.CustomerId ?? 0 }).Count == 0 || !(model.CustomerId > 0))
            {
                throw new Exception("客户不存在");
            }
            // Start d is the later of now and the latest FENDDATE for this customer and card, or
            // now when none exists; the end is d plus the card's months, 12 when unset. E.g. a
            // card with 2 months left and 12 valid months gets a new period starting at that end,
            // so it runs out 14 months from now.
            return SqlHelper.ExecuteSQL(@"insert into T_BD_CUSTOMER_CARD(FCUSTOMERID,FMEMBERCARDID,FBEGDATE,FENDDATE,FCREATERID)
                select @CustomerId,@MemberCardId,b.d,b.d+make_interval(months=>@Months),@CreaterId
                from (select greatest(now(),coalesce((select max(FENDDATE) from T_BD_CUSTOMER_CARD where FCUSTOMERID=@CustomerId and FMEMBERCARDID=@MemberCardId),now())) d) b",
                BaseDataDALHelper.P("@CustomerId", (int)model.CustomerId), BaseDataDALHelper.P("@MemberCardId", (int)model.MemberCardId),
                BaseDataDALHelper.P("@Months", card.ValidMonths ?? 12), BaseDataDALHelper.P("@CreaterId", model.CreaterId)) > 0;
        }

        /// <summary>
        /// 客户的会员卡
        /// </summary>
        public static List<CustomerMemberCardDetailsModel> QueryMemberCardbyCustomer(CustomerMemberCardDetailsModel model, UserSession userSession)
        {
            long customerId = model.CustomerId ?? 0;
            // The left join keeps customer cards whose definition is gone, with null name and
            // discount; the latest end date comes first.
            return Transformation.DataTableToList<CustomerMemberCardDetailsModel>(SqlHelper.Query(@"select c.FID Id,c.FCUSTOMERID CustomerId,c.FMEMBERCARDID MemberCardId,m.FNAME MemberCardName,m.FDISCOUNT Discount,
                to_char(c.FBEGDATE,'YYYY-MM-DD HH24:MI:SS') BegDate,to_char(c.FENDDATE,'YYYY-MM-DD HH24:MI:SS') EndDate
                from T_BD_CUSTOMER_CARD c left join T_BD_MEMBERCARDINFO m on c.FMEMBERCARDID=m.FID where c.FCUSTOMERID=@CustomerId order by c.FENDDATE desc",
                BaseDataDALHelper.P("@CustomerId", (int)customerId)).Tables[0]);
        }
    }
}
