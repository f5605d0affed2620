/*
 * Defines the CRM records for sales opportunities and customer service requests, and the follow-up
 * entries they share. DateStatusModel points back to its owner through SrcType and SrcId, and an
 * owning record can also carry its entries in Details.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model.BD
{
    /// <summary>
    /// 商机信息
    /// </summary>
    public class PotentialModel : BaseModel
    {
        /// <summary>
        /// Nullable, so an absent id is null rather than 0.
        /// </summary>
        public long? Id { get; set; }
        /// <summary>
        /// 客户名字
        /// </summary>
        public string CustomerName { get; set; }
        /// <summary>
        /// 联系人
        /// </summary>
        public string Contacts { get; set; }
        public string Tel { get; set; }
        /// <summary>
        /// 级别
        /// </summary>
        public string Level { get; set; }
        public string Remarks { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// 阶段
        /// </summary>
        public string Stage { get; set; }
        /// <summary>
        /// 所属客户
        /// </summary>
        public long? CustomerId { get; set; }
        /// <summary>
        /// 状态
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// 审核状态：0 未提交，1 待审核
        /// </summary>
        public int? AuditStatus { get; set; }
        /// <summary>
        /// 跟进销售
        /// </summary>
        public long? CallerId { get; set; }
        /// <summary>
        /// Creator and modifier ids with their dates; the dates are strings, so their format is
        /// whatever the producer writes.
        /// </summary>
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
        /// <summary>
        /// 跟进记录
        /// </summary>
        public List<DateStatusModel> Details { get; set; }
    }

    /// <summary>
    /// 客户服务
    /// </summary>
    public class ServiceModel : BaseModel
    {
        public long? Id { get; set; }
        public long? CustomerId { get; set; }
        /// <summary>
        /// Title and Contents describe the service request; CustomerId links it to a customer, as
        /// in PotentialModel.
        /// </summary>
        public string Title { get; set; }
        public string Contents { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Follow-up salesperson, as CallerId is in PotentialModel.
        /// </summary>
        public long? CallerId { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
        /// <summary>
        /// 跟进记录
        /// </summary>
        public List<DateStatusModel> Details { get; set; }
    }

    /// <summary>
    /// 跟进状态（商机、客户服务）
    /// </summary>
    public class DateStatusModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 来源：商机、服务
        /// </summary>
        public string SrcType { get; set; }
        /// <summary>
        /// Id of the opportunity or service record named by SrcType.
        /// </summary>
        public long? SrcId { get; set; }
        /// <summary>
        /// Follow-up date held as text, like CreateDate.
        /// </summary>
        public string FollowDate { get; set; }
        /// <summary>
        /// Status recorded with this follow-up; the owning record has its own Status field.
        /// </summary>
        public string Status { get; set; }
        public string Remarks { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
    }
}
