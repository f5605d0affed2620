/*
 * Groups the request and row shapes for arrived parcels: batch actions, shelving, box dimensions,
 * inspection photos, large parcels, labels, unclaimed parcels and home-page counts, plus the
 * status texts in ExpressStatus. The types only hold data. BatchExpressModel nests full
 * ExpressModel entries. ExpressSplitModel nests ExpressVModel, the same box type that ExpressModel
 * uses for its boxes.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 批量快递（预报、入库、转团、拒收、导出）
    /// </summary>
    public class BatchExpressModel : BaseModel
    {
        public long? CustomerId { get; set; }
        public string BatchExpressNO { get; set; }
        /// <summary>
        /// A batch can name parcels as a list of parcel numbers, as full ExpressModel entries, or
        /// through the single Ids string.
        /// </summary>
        public List<string> ExpressCollection { get; set; }
        public List<ExpressModel> ExpressList { get; set; }
        public string Ids { get; set; }
        public long? GroupId { get; set; }
        public string ShelfNO { get; set; }
        public string Remarks { get; set; }
    }

    /// <summary>
    /// 上架快递（查询货架号）
    /// </summary>
    public class OnShelfExpressModel : BaseModel
    {
        public string ExpressNO { get; set; }
        public long? CustomerId { get; set; }
        public string Marks { get; set; }
    }

    /// <summary>
    /// 快递上架
    /// </summary>
    public class OnShelfModel : BaseModel
    {
        /// <summary>
        /// 单号（运单号）
        /// </summary>
        public string Number { get; set; }
        public string ShelfNO { get; set; }
        /// <summary>
        /// ShelfNO is single while ExpressNOs is a list, so one request pairs one shelf number with
        /// many parcel numbers.
        /// </summary>
        public List<string> ExpressNOs { get; set; }
    }

    /// <summary>
    /// 包裹体积
    /// </summary>
    public class ParcelVModel : BaseModel
    {
        public long? Id { get; set; }
        public long? ExpressId { get; set; }
        public string ExpressNO { get; set; }
        public string ParcelNO { get; set; }
        public int? QTY { get; set; }
        public decimal? Length { get; set; }
        public decimal? Width { get; set; }
        public decimal? Height { get; set; }
        public decimal? Weight { get; set; }
        /// <summary>
        /// Volume is stored rather than derived from Length, Width, Height and QTY, so code that
        /// changes a dimension must set it as well.
        /// </summary>
        public decimal? Volume { get; set; }
        public long? StaffId { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 快递验货照片
    /// </summary>
    public class ExpressPhotoModel : BaseModel
    {
        public long? Id { get; set; }
        public long? ExpressId { get; set; }
        public string ExpressNO { get; set; }
        public string ImgType { get; set; }
        public string ImageUri { get; set; }
        /// <summary>
        /// ImageUri holds one address and Images holds a list, so the same type carries both a
        /// single photo row and a set of images.
        /// </summary>
        public List<string> Images { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 大件快递
    /// </summary>
    public class LargeExpressModel : BaseModel
    {
        public long? Id { get; set; }
        public string ExpressNO { get; set; }
        public long? CustomerId { get; set; }
        public int? Pcs { get; set; }
        public decimal? Weight { get; set; }
        public string Remarks { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 大件快递（查询）
    /// </summary>
    public class V_LargeExpressModel : LargeExpressModel
    {
        /// <summary>
        /// Through inheritance this view keeps every LargeExpressModel field and only adds the
        /// customer number and name.
        /// </summary>
        public string CustomerNumber { get; set; }
        public string CustomerName { get; set; }
    }

    /// <summary>
    /// 快递ID集合
    /// </summary>
    public class ExpressIdModel : BaseModel
    {
        /// <summary>
        /// ExpressIds is a List&lt;long&gt;, unlike the single Ids string in BatchExpressModel, so
        /// its entries need no parsing.
        /// </summary>
        public List<long> ExpressIds { get; set; }
        public long? GroupId { get; set; }
    }

    /// <summary>
    /// 到货快递关联唛头
    /// </summary>
    public class RelExpressModel : BaseModel
    {
        public List<long> ExpressIds { get; set; }
        public string ShippingMarks { get; set; }
    }

    /// <summary>
    /// OCR 识别的文字
    /// </summary>
    public class OcrTextModel
    {
        public string Text { get; set; }
    }

    /// <summary>
    /// 快递鸟轨迹查询
    /// </summary>
    public class KdApiSearchModel : BaseModel
    {
        public string ShipperCode { get; set; }
        public string LogisticCode { get; set; }
        public string OrderCode { get; set; }
    }

    /// <summary>
    /// 快递拆分
    /// </summary>
    public class ExpressSplitModel : BaseModel
    {
        public long? Id { get; set; }
        public List<ExpressVModel> VolumeCollection { get; set; }
    }

    /// <summary>
    /// 快递标签
    /// </summary>
    public class Express_LABELModel
    {
        public long? ExpressId { get; set; }
        public string ExpressNO { get; set; }
        public string CustomerNumber { get; set; }
        public string ShelfNO { get; set; }
        /// <summary>
        /// FileName is one name per label. ExportFilePath.ShippingLabelPath names a label folder,
        /// but nothing in this type joins the two.
        /// </summary>
        public string FileName { get; set; }
    }

    /// <summary>
    /// 未认领快递
    /// </summary>
    public class UnknowExpressNOModel
    {
        public long? Id { get; set; }
        public string ExpressNO { get; set; }
        public decimal? Weight { get; set; }
        public string StorageDate { get; set; }
        public string ShelfNO { get; set; }
    }

    /// <summary>
    /// 首页角标
    /// </summary>
    public class HomePageModel
    {
        public string Name { get; set; }
        /// <summary>
        /// Count is nullable, so a missing count reads as null rather than zero.
        /// </summary>
        public int? Count { get; set; }
    }


    /// <summary>
    /// 到货快递状态
    /// </summary>
    public static class ExpressStatus
    {
        /// <summary>
        /// The five constants are fixed status texts. ExpressModel.Status is a plain string, so the
        /// compiler does not limit it to these values. Because they are const, a changed text only
        /// reaches callers once they are rebuilt.
        /// </summary>
        public const string Waitstock = "待入库";
        public const string Instock = "已入库";
        public const string Shipped = "已出货";
        public const string Returned = "已退回";
        public const string Rejected = "已拒收";
    }
}
