/*
 * Describes one arrived parcel with its customer, status, shelf, images and boxes, for both stored
 * rows and interface input. Several fields overlap: ExpressNo and ExpressNO, CompanyId and
 * Company, and CustomerId beside CustomerNumber and CustomerCode. A caller must therefore set
 * whichever one the code path it feeds reads.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 到货快递
    /// </summary>
    public class ExpressModel : BaseModel
    {
        public long? Id { get; set; }
        public string ExpressNo { get; set; }
        public long? CustomerId { get; set; }
        public string Status { get; set; }
        public int? Pcs { get; set; }
        public decimal? Weight { get; set; }
        public string StorageDate { get; set; }
        public string CreateDate { get; set; }
        /// <summary>
        /// 快递单号（接口传入）
        /// </summary>
        public string ExpressNO { get; set; }
        /// <summary>
        /// 客户编号
        /// </summary>
        public string CustomerNumber { get; set; }
        /// <summary>
        /// 快递的箱（体积为立方米）
        /// </summary>
        public System.Collections.Generic.List<ExpressVModel> VolumeCollection { get; set; }
        public string ExpressImage { get; set; }
        public long? StockId { get; set; }
        public long? SaleerId { get; set; }
        public string CustomerCode { get; set; }
        public long? CreaterId { get; set; }
        public long? CompanyId { get; set; }
        public string ShelfNO { get; set; }
        public int? IsForecast { get; set; }
        public string ImageUri { get; set; }
        public string GoodsName { get; set; }
        /// <summary>
        /// FIMAGECOUNT is a separate count, not derived from ImageUri or ExpressImage, so it must
        /// be set alongside them.
        /// </summary>
        public int? FIMAGECOUNT { get; set; }
        public long? Company { get; set; }
        public string ModifyDate { get; set; }
        public long? ModifierId { get; set; }
        public string FormNO { get; set; }
        public string ExpressType { get; set; }
        /// <summary>
        /// Volume is stored beside VolumeCollection, whose boxes each carry their own cubic-metre
        /// volume, so nothing here keeps the parcel total equal to the sum of its boxes.
        /// </summary>
        public decimal? Volume { get; set; }
        public string CustomerName { get; set; }
        public string ShippingMarks { get; set; }
        public long? GroupId { get; set; }
        public long? ParentId { get; set; }
        public string Remarks { get; set; }
        public string PDF { get; set; }
    }
}
