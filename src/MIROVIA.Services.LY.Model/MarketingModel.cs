/*
 * Holds the request and result shapes for marketing features: activities with service links,
 * offline customer-service messages, marketing pushes, member cards, coupons, and coupon issue and
 * claim records. A second namespace adds a pending push message and a push result type.
 * ZM_OfflinePushMessageModel has lower-case, underscore field names and a numeric time, while
 * OfflinePushMessageModel carries similar data with Pascal-case names and string dates.
 * ZM_OfflinePushMessageModel and WhatsAppPushMsgModel do not derive from BaseModel; the other
 * types do.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 活动（含服务链接）
    /// </summary>
    public class ActivityModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 标题
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// 内容
        /// </summary>
        public string Content { get; set; }
        /// <summary>
        /// 图片、链接
        /// </summary>
        public string ImageUrl { get; set; }
        public string LinkUrl { get; set; }
        /// <summary>
        /// 服务链接类型
        /// </summary>
        public string ServiceLinkType { get; set; }
        /// <summary>
        /// BeginDate and EndDate are strings, so any comparison with the current date depends on
        /// the format written into them.
        /// </summary>
        public string BeginDate { get; set; }
        public string EndDate { get; set; }
        /// <summary>
        /// CreaterId is a non-nullable long, unlike ModifierId, so it reads 0 when not set.
        /// </summary>
        public long CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 按类型查询服务链接
    /// </summary>
    public class ServiceLinkQueryCondition : BaseModel
    {
        /// <summary>
        /// Carries one ServiceLinkType value, the same field name and type that ActivityModel uses.
        /// </summary>
        public string ServiceLinkType { get; set; }
    }

    /// <summary>
    /// 离线推送消息
    /// </summary>
    public class OfflinePushMessageModel : BaseModel
    {
        /// <summary>
        /// The pushed message's numeric time has no numeric counterpart here, because CreateDate
        /// and PushDate are strings.
        /// </summary>
        public long? Id { get; set; }
        public string OpenId { get; set; }
        public string NickName { get; set; }
        public string UserName { get; set; }
        public string Scene { get; set; }
        public string Content { get; set; }
        public string CreateDate { get; set; }
        public string PushDate { get; set; }
        public string ChannelPath { get; set; }
        public string LongChannelPath { get; set; }
        /// <summary>
        /// 处理状态、回复
        /// </summary>
        public string Status { get; set; }
        public string Reply { get; set; }
    }

    /// <summary>
    /// 小程序客服离线消息（推送方报文）
    /// </summary>
    public class ZM_OfflinePushMessageModel
    {
        /// <summary>
        /// These names stay lower case with underscores, matching the pushed message's keys rather
        /// than C# naming style.
        /// </summary>
        public string openid { get; set; }
        public string nick_name { get; set; }
        public string user_name { get; set; }
        public string scene { get; set; }
        public string content { get; set; }
        /// <summary>
        /// time is a non-nullable long, so it defaults to 0 when the message does not carry it.
        /// </summary>
        public long time { get; set; }
        public string channel_path { get; set; }
        public string long_channel_path { get; set; }
    }

    /// <summary>
    /// 营销推送
    /// </summary>
    public class MerchandiseCatModel : BaseModel
    {
        public long? Id { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// 推送方式：全部/邮箱/短信
        /// </summary>
        public string PushType { get; set; }
        /// <summary>
        /// 群发对象（客户编码）
        /// </summary>
        public string MASSDISTRIBUTIONOBJECT { get; set; }
        /// <summary>
        /// DATEOFAPPLICATION, like MASSDISTRIBUTIONOBJECT, keeps an upper-case name, and this date
        /// is a string.
        /// </summary>
        public string DATEOFAPPLICATION { get; set; }
        /// <summary>
        /// SendStatus and Result are free strings, so this type enforces no set of allowed values.
        /// </summary>
        public string SendStatus { get; set; }
        public string Result { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 会员卡
    /// </summary>
    public class MemberCardInfoModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// 折扣（百分数）
        /// </summary>
        public decimal? Discount { get; set; }
        /// <summary>
        /// 有效月数
        /// </summary>
        public int? ValidMonths { get; set; }
        /// <summary>
        /// ForbidStatus is a nullable int, so an unset value stays distinct from every status code.
        /// </summary>
        public int? ForbidStatus { get; set; }
        public long CreaterId { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
        /// <summary>
        /// 持卡客户数
        /// </summary>
        public int CustomerCount { get; set; }
    }

    /// <summary>
    /// 赠送客户会员卡
    /// </summary>
    public class CustomerMemberCardModel : BaseModel
    {
        /// <summary>
        /// Both Ids are nullable, so a request missing either one still binds. CreaterId is a plain
        /// long and reads 0 if omitted.
        /// </summary>
        public long? CustomerId { get; set; }
        public long? MemberCardId { get; set; }
        public long CreaterId { get; set; }
    }

    /// <summary>
    /// 客户会员卡明细
    /// </summary>
    public class CustomerMemberCardDetailsModel : BaseModel
    {
        public long? Id { get; set; }
        public long? CustomerId { get; set; }
        public long? MemberCardId { get; set; }
        public string MemberCardName { get; set; }
        public decimal? Discount { get; set; }
        public string BegDate { get; set; }
        public string EndDate { get; set; }
    }

    /// <summary>
    /// 优惠券
    /// </summary>
    public class CouponInfoModel : BaseModel
    {
        public long? Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// 面额、使用门槛
        /// </summary>
        public decimal? Amount { get; set; }
        public decimal? MinAmount { get; set; }
        /// <summary>
        /// 领取方式：Exchange 兑换码领取
        /// </summary>
        public string ClaimantLimit { get; set; }
        /// <summary>
        /// CustomerCouponModel carries a CouponCode field of the same name.
        /// </summary>
        public string CouponCode { get; set; }
        /// <summary>
        /// 适用类型：全部客户/指定客户；指定的客户Id（逗号分隔）
        /// </summary>
        public string ApplyType { get; set; }
        /// <summary>
        /// SpecifyCustomer holds all the Ids in one string such as 12,15, so the consumer must
        /// split it.
        /// </summary>
        public string SpecifyCustomer { get; set; }
        public int? Quantity { get; set; }
        public string BeginDate { get; set; }
        public string EndDate { get; set; }
        /// <summary>
        /// AuditStatus is nullable here but a plain int in AuditCouponModel, where a missing value
        /// becomes 0.
        /// </summary>
        public int? AuditStatus { get; set; }
        /// <summary>
        /// ReceivedCount is a plain int, so it reads 0 rather than null when it is not filled.
        /// </summary>
        public int ReceivedCount { get; set; }
        public long CreaterId { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 批量删除优惠券
    /// </summary>
    public class BatchCouponInfoModel : BaseModel
    {
        /// <summary>
        /// Ids is one comma-separated string such as 3,8,21, not a list.
        /// </summary>
        public string Ids { get; set; }
    }

    /// <summary>
    /// 审核/反审核优惠券
    /// </summary>
    public class AuditCouponModel : BaseModel
    {
        /// <summary>
        /// Ids uses the same single-string form as BatchCouponInfoModel, and AuditStatus is
        /// non-nullable, so an omitted value arrives as 0.
        /// </summary>
        public string Ids { get; set; }
        public int AuditStatus { get; set; }
    }

    /// <summary>
    /// 优惠券发放记录
    /// </summary>
    public class ReceivedCouponModel : BaseModel
    {
        /// <summary>
        /// WaybillId is nullable, so a record can exist with no waybill attached.
        /// </summary>
        public long? Id { get; set; }
        public long? CouponId { get; set; }
        public string CouponName { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        public long? WaybillId { get; set; }
        public int? ForbidStatus { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 领取优惠券
    /// </summary>
    public class CustomerCouponModel : BaseModel
    {
        /// <summary>
        /// CouponId and CouponCode are both optional in the type, so nothing here forces either one
        /// to be given.
        /// </summary>
        public long? CustomerId { get; set; }
        public long? CouponId { get; set; }
        public string CouponCode { get; set; }
    }

    /// <summary>
    /// 客户的优惠券
    /// </summary>
    public class CustomerCouponDetailsModel : BaseModel
    {
        public long? CustomerId { get; set; }
        public long? CustomerCouponID { get; set; }
        public long? CouponId { get; set; }
        public string Name { get; set; }
        public decimal? Amount { get; set; }
        public decimal? MinAmount { get; set; }
        public string EndDate { get; set; }
        public long? WaybillId { get; set; }
        /// <summary>
        /// 只查未使用的
        /// </summary>
        public bool UnUsed { get; set; }
    }
}

namespace MIROVIA.Services.LY.Model.BD.WhatsAppPushModel
{
    /// <summary>
    /// WhatsApp 待推送消息
    /// </summary>
    public class WhatsAppPushMsgModel
    {
        /// <summary>
        /// Id is a non-nullable long, unlike the nullable Id of the result model below.
        /// </summary>
        public long Id { get; set; }
        public string PushPhone { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// WhatsApp 推送结果
    /// </summary>
    public class WhatsAppPushFailModel : BaseModel
    {
        /// <summary>
        /// Pairs a message Id with FailReason; here the Id is nullable and the class derives from
        /// BaseModel.
        /// </summary>
        public long? Id { get; set; }
        public string FailReason { get; set; }
    }
}
