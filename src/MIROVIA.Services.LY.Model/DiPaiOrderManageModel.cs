/*
 * Shapes the data for local-delivery orders: a query view, a batch request for status changes, and
 * per-order volume and signing-image rows. The view nests lists of V_DiPaiOrderTrackModel and
 * DiPaiOrderVolume, so one order can travel with its child rows. The batch type can name orders by
 * Id or by order number.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 地派订单视图
    /// </summary>
    public class V_DiPaiOrderModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public string OrderType { get; set; }
        public string Consignees { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Volume { get; set; }
        public string Remarks { get; set; }
        public long? CustomerId { get; set; }
        public string Status { get; set; }
        public string InsideNO { get; set; }
        public string DeliveryMethod { get; set; }
        /// <summary>
        /// IsDeduction is int? here but a string in BatchDiPaiOrder, so moving the value between
        /// the two types needs a conversion.
        /// </summary>
        public int? IsDeduction { get; set; }
        public string SignForDate { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public List<V_DiPaiOrderTrackModel> Tracks { get; set; }
        public List<DiPaiOrderVolume> Volumes { get; set; }
    }

    /// <summary>
    /// 地派订单批量操作
    /// </summary>
    public class BatchDiPaiOrder : BaseModel
    {
        /// <summary>
        /// The Ids are strings, not longs, so each entry must be parsed before it can be compared
        /// with a long? key.
        /// </summary>
        public List<string> IdCollection { get; set; }
        /// <summary>
        /// 地派单号（批量签收）
        /// </summary>
        public List<string> NumberCollection { get; set; }
        /// <summary>
        /// 操作（入库、出库…），即写入的状态
        /// </summary>
        public string OperationType { get; set; }
        /// <summary>
        /// 1 扣货，0 放货
        /// </summary>
        public string IsDeduction { get; set; }
        public string DeliveryMethod { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// 签收图片地址
        /// </summary>
        public List<string> ImageUrls { get; set; }
    }

    /// <summary>
    /// 地派订单材积（T_SAL_DIPAIORDER_V）
    /// </summary>
    public class DiPaiOrderVolume : BaseModel
    {
        public long? Id { get; set; }
        public long? DiPaiOrderId { get; set; }
        public decimal? Length { get; set; }
        public decimal? Width { get; set; }
        public decimal? Height { get; set; }
        public int? Qty { get; set; }
        /// <summary>
        /// Volume is stored next to Length, Width, Height and Qty rather than derived from them, so
        /// nothing here keeps it in step when a dimension changes.
        /// </summary>
        public decimal? Volume { get; set; }
        public long? CreaterId { get; set; }
    }

    /// <summary>
    /// 地派订单签收图片（T_SAL_DIPAIORDER_I）
    /// </summary>
    public class DiPaiOrderImageModel
    {
        /// <summary>
        /// Unlike the other three types in this file, this row type does not derive from BaseModel,
        /// so it gets none of that base's members.
        /// </summary>
        public long? Id { get; set; }
        public long? DiPaiOrderId { get; set; }
        public string Number { get; set; }
        public string ImageUrl { get; set; }
        public string CreateDate { get; set; }
    }
}
