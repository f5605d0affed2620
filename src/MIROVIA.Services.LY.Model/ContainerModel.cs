/*
 * Container shape that mixes four kinds of field. It has stored fields (identifiers, loading date,
 * status, cabinet type) and query filters (StartDate and EndDate, warehouse and reconciliation
 * status). It has batch inputs as comma-separated strings (WayBillIds, VolumeIds, Ids) and waybill
 * counts per warehouse stage. WayBillCollection holds ContainerWaybillModel rows, each with
 * quantities and the declared invoice amount, and ExportType selects the export format.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 柜子（T_SAL_CONTAINER）
    /// </summary>
    public class ContainerModel : BaseModel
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
        public string LoadingDate { get; set; }
        public long? CustomerId { get; set; }
        /// <summary>
        /// 导出类型（pdf）
        /// </summary>
        public string ExportType { get; set; }
        /// <summary>
        /// 柜内运单
        /// </summary>
        public List<ContainerWaybillModel> WayBillCollection { get; set; }
        public long? CreaterId { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
        /// <summary>
        /// 运单Id，逗号分隔
        /// </summary>
        public string WayBillIds { get; set; }
        /// <summary>
        /// 运单箱Id（T_SAL_WAYBILL_V），逗号分隔
        /// </summary>
        public string VolumeIds { get; set; }
        /// <summary>
        /// 柜子体积、重量、件数
        /// </summary>
        public decimal? Volume { get; set; }
        /// <summary>
        /// Weight and Qty continue the container totals named in the comment above Volume; all
        /// three are nullable, so a total that was never filled is null rather than zero.
        /// </summary>
        public decimal? Weight { get; set; }
        public int? Qty { get; set; }
        /// <summary>
        /// StartDate and EndDate are string bounds whose format is left to the caller.
        /// </summary>
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        /// <summary>
        /// 仓库状态查询条件：已入仓 / 已卸载
        /// </summary>
        public string ReconciliationStatus { get; set; }
        public string WarehouseStatus { get; set; }
        public string StorageDate { get; set; }
        public int? IsSync { get; set; }
        /// <summary>
        /// 派送仓单号
        /// </summary>
        public string YHNo { get; set; }
        /// <summary>
        /// These count the container's waybills in total and by warehouse stage; because they are
        /// nullable, an unset count stays null instead of 0.
        /// </summary>
        public int? WayBillCount { get; set; }
        public int? UnLoadingCount { get; set; }
        public int? InStockCount { get; set; }
        public int? OutStockCount { get; set; }
        public int? SignForCount { get; set; }
        /// <summary>
        /// 目的港
        /// </summary>
        public string EndPortName { get; set; }
        /// <summary>
        /// 派送商（员工Id）
        /// </summary>
        public string Deliver { get; set; }
        /// <summary>
        /// 柜子Id，逗号分隔
        /// </summary>
        public string Ids { get; set; }
        public string Status { get; set; }
        public int? ForbidStatus { get; set; }
        /// <summary>
        /// 是否已确认：1 已确认
        /// </summary>
        public int? IsConfirm { get; set; }
        public long? CabinetType { get; set; }
        public string Remarks { get; set; }
        public long? SalerId { get; set; }
    }

    /// <summary>
    /// 柜内运单（含发票申报金额）
    /// </summary>
    public class ContainerWaybillModel
    {
        /// <summary>
        /// Id and Number identify the waybill; the remaining fields give its pieces, weight, volume
        /// and declared amount, all nullable. This type declares no base class.
        /// </summary>
        public long? Id { get; set; }
        public string Number { get; set; }
        public string GoodsName { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Volume { get; set; }
        /// <summary>
        /// 发票申报金额
        /// </summary>
        public decimal? DeclaredAmount { get; set; }
    }
}
