/*
 * Container record used for create, edit and list. V_NewContainerModel adds the creator's name and
 * the container's waybills for the detail view. The base type holds identifiers, shipping dates as
 * strings, status flags and a delivery employee id. WayBillCount, ShareStatus and TotalAmount
 * summarise the waybills and the cost sharing for that container.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model.Container
{
    /// <summary>
    /// 柜子（T_SAL_CONTAINER）新增、修改、列表
    /// </summary>
    public class NewContainerModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 柜号
        /// </summary>
        public string InsideNO { get; set; }
        /// <summary>
        /// 提单号
        /// </summary>
        public string LadingNO { get; set; }
        /// <summary>
        /// 船名航次
        /// </summary>
        public string CMHC { get; set; }
        /// <summary>
        /// CabinetType holds the id and CabinetTypeName the matching text; nothing here keeps the
        /// two in step.
        /// </summary>
        public long? CabinetType { get; set; }
        public string CabinetTypeName { get; set; }
        public string ExternalNO { get; set; }
        public string DestinationPort { get; set; }
        public string LoadingDate { get; set; }
        public string StartDate { get; set; }
        public string EstimatedArrivalDate { get; set; }
        public string ArrivalDate { get; set; }
        public string Status { get; set; }
        public int? ForbidStatus { get; set; }
        public int? IsConfirm { get; set; }
        /// <summary>
        /// 派送商（员工Id）
        /// </summary>
        public long? Deliver { get; set; }
        public string Remarks { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        /// <summary>
        /// 柜内运单票数
        /// </summary>
        public int? WayBillCount { get; set; }
        /// <summary>
        /// 费用分摊状态（已分摊/未分摊）、付款费用合计
        /// </summary>
        public string ShareStatus { get; set; }
        public decimal? TotalAmount { get; set; }
    }

    /// <summary>
    /// 柜子详情（含柜内运单）
    /// </summary>
    public class V_NewContainerModel : NewContainerModel
    {
        public string CreaterName { get; set; }
        /// <summary>
        /// The list stays null until something assigns it, because this class never creates one.
        /// </summary>
        public List<V_WayBillModel> WayBillCollection { get; set; }
    }
}
