/*
 * Report and batch shapes around containers. TimeStatisticsModel holds a waybill's
 * storage-to-loading interval and a customer's time limit, with an overdue flag. BatchCabinetType
 * sets one cabinet type on several comma-separated container ids. CustomerFeightCount totals a
 * customer's waybills and amount. V_ContainerModel extends NewContainerModel with its waybill list
 * and a company id.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 在库时效：运单入库到装柜的天数，及客户的在库时效（T_SAL_TIMESTATISTICS）
    /// </summary>
    public class TimeStatisticsModel : BaseModel
    {
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string Number { get; set; }
        public string InsideNO { get; set; }
        public string StorageDate { get; set; }
        /// <summary>
        /// StorageDate and LoadingDate are strings, and Days is a stored value; this class does not
        /// compute it from the two dates.
        /// </summary>
        public string LoadingDate { get; set; }
        /// <summary>
        /// 在库天数（汇总时为平均天数）
        /// </summary>
        public decimal? Days { get; set; }
        /// <summary>
        /// 最长在库天数
        /// </summary>
        public int? MaxDays { get; set; }
        /// <summary>
        /// 运单票数
        /// </summary>
        public int? WayBillCount { get; set; }
        /// <summary>
        /// 客户在库时效（天）
        /// </summary>
        public int? LimitDays { get; set; }
        /// <summary>
        /// 超时：1 超出时效
        /// </summary>
        public int? IsOverdue { get; set; }
        public string Remarks { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }

    /// <summary>
    /// 批量修改柜型
    /// </summary>
    public class BatchCabinetType : BaseModel
    {
        /// <summary>
        /// 柜子Id，逗号分隔
        /// </summary>
        public string Ids { get; set; }
        /// <summary>
        /// 柜型（T_BD_SUPPORTINFO）
        /// </summary>
        public long? CabinetType { get; set; }
    }

    /// <summary>
    /// 客户已审核未对账的运单票数及金额
    /// </summary>
    public class CustomerFeightCount
    {
        /// <summary>
        /// Unlike the other types in this file, CustomerFeightCount declares no base class, so it
        /// carries no BaseModel members.
        /// </summary>
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        public int? WayBillCount { get; set; }
        public decimal? TotalAmount { get; set; }
    }

    /// <summary>
    /// 柜子详情（含柜内运单）
    /// </summary>
    public class V_ContainerModel : Container.NewContainerModel
    {
        /// <summary>
        /// 柜内运单
        /// </summary>
        public System.Collections.Generic.List<V_WayBillModel> WayBillCollection { get; set; }
        /// <summary>
        /// CompanyId is the only scalar that V_ContainerModel adds to NewContainerModel.
        /// </summary>
        public long? CompanyId { get; set; }
    }
}
