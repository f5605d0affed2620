/*
 * Lets a customer claim one coupon and returns a response with a Fail or Success code and a
 * message. A single read checks, in order, that the coupon exists, is audited, is within its
 * dates, has not been claimed by this customer, has stock left and applies to this customer. The
 * first check that fails sets the message. Only when all checks pass does a second statement lock
 * the coupon row and insert the claim. That insert repeats the duplicate and stock conditions, so
 * a claim made between the two statements is still refused. The work is synchronous and handed
 * back as an already-completed task.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace CouponApi.Controllers
{
    /// <summary>
    /// 领取优惠券请求
    /// </summary>
    public class AcquireRequest
    {
        public int userId { get; set; }
        public int couponId { get; set; }
    }

    /// <summary>
    /// 优惠券领取服务
    /// </summary>
    public class CouponService : IDisposable
    {
        /// <summary>
        /// 领取：优惠券须已审核、在有效期内、有余量、适用于该客户，每位客户限领一张
        /// </summary>
        public Task<HttpResponseModel> AcquireCouponAsync(AcquireRequest request)
        {
            {
                // Starting from Fail means every rejection branch below only has to set msg.
                HttpResponseModel result = new HttpResponseModel { code = HttpResponseCode.Fail };
                // InDate treats a null BeginDate or EndDate as open-ended. Received counts all
                // claims of the coupon, and Mine counts this customer's claims.
                DataTable coupon = SqlHelper.Query(@"select c.AuditStatus,c.ApplyType,c.SpecifyCustomer,c.Quantity,(c.BeginDate is null or c.BeginDate<=now()) and (c.EndDate is null or c.EndDate>=now()) InDate,
                    (select count(1) from T_BD_CUSTOMER_COUPON r where r.FCOUPONID=c.Id)::int Received,
                    (select count(1) from T_BD_CUSTOMER_COUPON r where r.FCOUPONID=c.Id and r.FCUSTOMERID=@UserId)::int Mine
                    from T_BD_COUPONINFO c where c.Id=@CouponId", BaseDataDALHelper.P("@CouponId", request.couponId), BaseDataDALHelper.P("@UserId", request.userId)).Tables[0];
                if (coupon.Rows.Count == 0) result.msg = "优惠券不存在";
                else if (Convert.ToInt32(coupon.Rows[0]["AuditStatus"]) != 1) result.msg = "优惠券未审核";
                else if (!Convert.ToBoolean(coupon.Rows[0]["InDate"])) result.msg = "优惠券不在有效期内";
                else if (Convert.ToInt32(coupon.Rows[0]["Mine"]) > 0) result.msg = "您已领取过该优惠券";
                else if (coupon.Rows[0]["Quantity"] != DBNull.Value && Convert.ToInt32(coupon.Rows[0]["Received"]) >= Convert.ToInt32(coupon.Rows[0]["Quantity"])) result.msg = "优惠券已领完";
                else if (coupon.Rows[0]["ApplyType"].ToString() == "指定客户" && Array.IndexOf(coupon.Rows[0]["SpecifyCustomer"].ToString().Split(','), request.userId.ToString()) < 0) result.msg = "您不在该优惠券的适用客户中";
                else
                {
                    // FOR UPDATE holds the coupon row while the insert runs. The insert adds a row
                    // only if the customer still has no claim and the claim count is still below
                    // Quantity, and RETURNING yields the new FID.
                    DataTable row = SqlHelper.Query(@"select 1 from T_BD_COUPONINFO where Id=@CouponId for update;
                    insert into T_BD_CUSTOMER_COUPON(FCUSTOMERID,FCOUPONID) select @UserId,c.Id from T_BD_COUPONINFO c where c.Id=@CouponId
                    and not exists (select 1 from T_BD_CUSTOMER_COUPON r where r.FCOUPONID=c.Id and r.FCUSTOMERID=@UserId)
                    and (c.Quantity is null or (select count(1) from T_BD_CUSTOMER_COUPON r where r.FCOUPONID=c.Id) < c.Quantity) returning FID",
                        BaseDataDALHelper.P("@UserId", request.userId), BaseDataDALHelper.P("@CouponId", request.couponId)).Tables[1];
                    // No returned row means the insert conditions failed at write time, after the
                    // earlier checks had passed.
                    if (row.Rows.Count == 0) result.msg = "优惠券已领完或您已领取过该优惠券";
                    else
                    {
                        result.code = HttpResponseCode.Success;
                        result.msg = "领取成功";
                        // The data payload is the FID of the new claim row.
                        result.data = row.Rows[0][0];
                    }
                }
                return Task.FromResult(result);
            }
        }

        public void Dispose()
        {
        }
    }
}
