/*
 * Delivery-order and route shapes. V_DeliveryOrderModel extends DeliveryOrderModel with urgency,
 * pickup, sign-for, driver and customer details and its photos. BatchDeliveryOrder and
 * CustomerPickUpModel apply one operation to several orders given as comma-separated strings.
 * DeliveryLineModel and V_DeliveryLineModel describe a route with its driver and orders.
 * ProblemWaybillModel logs an issue against a waybill, and BatchReceiveDeliveryOrder carries
 * orders under one container number.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 派送订单视图（T_SAL_DELIVERYORDER）
    /// </summary>
    public class V_DeliveryOrderModel : DeliveryOrderModel
    {
        /// <summary>
        /// UrgentLevel, IsShowAddress and IsSelfPickup are nullable ints, so an unset flag is null
        /// rather than 0.
        /// </summary>
        public int? UrgentLevel { get; set; }
        public int? IsShowAddress { get; set; }
        public int? IsSelfPickup { get; set; }
        public int? ScanCount { get; set; }
        public string PickupName { get; set; }
        public string PickupDate { get; set; }
        public string WarehousingDate { get; set; }
        public string SignForName { get; set; }
        public string SignForDate { get; set; }
        public string CreateDate { get; set; }
        public string LineNumber { get; set; }
        public string DriverName { get; set; }
        public string CustomerName { get; set; }
        public string WayBillNumber { get; set; }
        public string WayBillStatus { get; set; }
        /// <summary>
        /// 派送订单Id，逗号分隔
        /// </summary>
        public string DeliveryIds { get; set; }
        /// <summary>
        /// OperationType is a free string that also appears on BatchDeliveryOrder and
        /// CustomerPickUpModel; this code defines no allowed values for it.
        /// </summary>
        public string OperationType { get; set; }
        /// <summary>
        /// Photos stays null unless something populates it; each DeliveryOrderPhotoModel points
        /// back to its order through DeliveryOrderId.
        /// </summary>
        public List<DeliveryOrderPhotoModel> Photos { get; set; }
    }

    /// <summary>
    /// 派送订单批量操作
    /// </summary>
    public class BatchDeliveryOrder : BaseModel
    {
        /// <summary>
        /// 派送订单Id，逗号分隔
        /// </summary>
        public string Ids { get; set; }
        /// <summary>
        /// 派送单号，逗号分隔
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// 柜号，逗号分隔
        /// </summary>
        public string InsideNO { get; set; }
        /// <summary>
        /// OperationType sits beside fields for several different operations (flags, route,
        /// sign-for, track node), so a single request may leave most of them null.
        /// </summary>
        public string OperationType { get; set; }
        public int? IsShowAddress { get; set; }
        public int? IsSelfPickup { get; set; }
        public int? UrgentLevel { get; set; }
        /// <summary>
        /// LineId is a single id, while the orders, numbers and containers above are
        /// comma-separated lists.
        /// </summary>
        public long? LineId { get; set; }
        public string SignForName { get; set; }
        /// <summary>
        /// 签收图片地址，逗号分隔
        /// </summary>
        public string ImgUrl { get; set; }
        /// <summary>
        /// 轨迹节点（T_BD_SUPPORTINFO）
        /// </summary>
        public long? TrackId { get; set; }
        public string Remarks { get; set; }
    }

    /// <summary>
    /// 派送订单图片（T_SAL_DELIVERYORDER_P）
    /// </summary>
    public class DeliveryOrderPhotoModel
    {
        /// <summary>
        /// DeliveryOrderPhotoModel declares no base class.
        /// </summary>
        public long? Id { get; set; }
        public long? DeliveryOrderId { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// 签收、运单
        /// </summary>
        public string PhotoType { get; set; }
        public string Url { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 客户取货
    /// </summary>
    public class CustomerPickUpModel : BaseModel
    {
        /// <summary>
        /// Ids is a comma-separated string, like Number below.
        /// </summary>
        public string Ids { get; set; }
        /// <summary>
        /// 运单号或派送单号，逗号分隔
        /// </summary>
        public string Number { get; set; }
        public string Marks { get; set; }
        public string PickupName { get; set; }
        public string OperationType { get; set; }
    }

    /// <summary>
    /// 自提点报表
    /// </summary>
    public class PickupPointReportModel : BaseModel
    {
        /// <summary>
        /// PickUpSite together with BegDate and EndDate bounds the report; the dates are strings.
        /// </summary>
        public string PickUpSite { get; set; }
        public string BegDate { get; set; }
        public string EndDate { get; set; }
    }

    /// <summary>
    /// 派送路线（T_SAL_DELIVERYLINE）
    /// </summary>
    public class DeliveryLineModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string OrderType { get; set; }
        /// <summary>
        /// V_DeliveryLineModel adds DriverName alongside this id for display.
        /// </summary>
        public long? DriverId { get; set; }
        public string Status { get; set; }
        public string Remarks { get; set; }
        public long? CreaterId { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 派送路线视图
    /// </summary>
    public class V_DeliveryLineModel : DeliveryLineModel
    {
        public long? SalerId { get; set; }
        public string DriverName { get; set; }
        public string CreateDate { get; set; }
        public string PickUpDate { get; set; }
        /// <summary>
        /// OrderCount is stored next to Orders and DeliveryIds; nothing here keeps the count equal
        /// to the number of orders in the list.
        /// </summary>
        public int? OrderCount { get; set; }
        /// <summary>
        /// 派送订单Id，逗号分隔
        /// </summary>
        public string DeliveryIds { get; set; }
        public List<V_DeliveryOrderModel> Orders { get; set; }
    }

    /// <summary>
    /// 问题件（T_SAL_PROBLEMWAYBILL）
    /// </summary>
    public class ProblemWaybillModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// A problem record carries both the waybill Number and the DeliveryOrderId.
        /// </summary>
        public long? DeliveryOrderId { get; set; }
        public string ProblemType { get; set; }
        public string Contents { get; set; }
        /// <summary>
        /// 未处理、已处理
        /// </summary>
        public string Status { get; set; }
        public string Result { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 外部系统批量推送的派送订单
    /// </summary>
    public class BatchReceiveDeliveryOrder : BaseModel
    {
        /// <summary>
        /// Orders is a list of the base DeliveryOrderModel rather than the view type, and every
        /// order in it shares the one ContainerNo.
        /// </summary>
        public string ContainerNo { get; set; }
        public List<DeliveryOrderModel> Orders { get; set; }
    }
}
