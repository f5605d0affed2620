/*
 * Warehouse-side container shapes. They cover loading and unloading scans, pending-storage lists,
 * the waybills inside a container with shelf and unload date, and batch remark edits. They also
 * cover attachments, cost distribution over waybills with its start request, and pickup details.
 * Several types take many targets at once, either as a comma-separated string (Ids, FileUrl) or as
 * a list (IdCollection). BatchDiPaiOrderAddress declares no members of its own and carries only
 * what BaseModel provides.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 装柜/卸车扫描（T_SAL_CONTAINER_SCAN）
    /// </summary>
    public class ContainerLoadingModel : BaseModel
    {
        public string InsideNO { get; set; }
        public string WayBillNumber { get; set; }
        /// <summary>
        /// 1 装车扫描，2 卸车扫描
        /// </summary>
        public string IsLoading { get; set; }
        public int? Qty { get; set; }
        /// <summary>
        /// 已装车扫描件数
        /// </summary>
        public int? LoadingQty { get; set; }
        /// <summary>
        /// 已卸车扫描件数
        /// </summary>
        public int? UnLoadingQty { get; set; }
    }

    /// <summary>
    /// 柜子待入库/待出仓
    /// </summary>
    public class ContainerStorageModel : BaseModel
    {
        public long? Id { get; set; }
        public string InsideNO { get; set; }
        public string LadingNO { get; set; }
        /// <summary>
        /// 查询类型：待入库 / 待出仓
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// WarehouseStatus is kept apart from Status, which the comment above gives as the query
        /// type rather than the record's own state.
        /// </summary>
        public string WarehouseStatus { get; set; }
        public int? WayBillCount { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Volume { get; set; }
        public string StorageDate { get; set; }
    }

    /// <summary>
    /// 柜内运单（T_SAL_CONTAINER_W）
    /// </summary>
    public class CabinetWaybillModel : BaseModel
    {
        /// <summary>
        /// 柜内运单Id
        /// </summary>
        public long? Id { get; set; }
        /// <summary>
        /// 柜内运单Id，逗号分隔
        /// </summary>
        public string Ids { get; set; }
        public string InsideNO { get; set; }
        /// <summary>
        /// WayBillId is distinct from Id, which the comment above gives as the container-waybill
        /// row id; one instance can carry both.
        /// </summary>
        public long? WayBillId { get; set; }
        public string Number { get; set; }
        public string Status { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Volume { get; set; }
        public string Remark { get; set; }
        public string ShelfNo { get; set; }
        public string UnLoadingDate { get; set; }
    }

    /// <summary>
    /// 柜内运单批量改备注
    /// </summary>
    public class BatchCabinetWaybill : BaseModel
    {
        /// <summary>
        /// IdCollection holds the ids as strings, and the single Remark goes with all of them
        /// rather than one per id.
        /// </summary>
        public List<string> IdCollection { get; set; }
        public string Remark { get; set; }
    }

    /// <summary>
    /// 柜子附件（T_BD_FILE，FORTABLE=T_SAL_CONTAINER）
    /// </summary>
    public class CabinetPhotoModel : BaseModel
    {
        /// <summary>
        /// Id names one attachment, while FileUrl may list several addresses separated by commas.
        /// </summary>
        public long? Id { get; set; }
        public string InsideNO { get; set; }
        public string Type { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// 文件地址，逗号分隔
        /// </summary>
        public string FileUrl { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 柜子费用分摊（T_SAL_CONTAINER_DISTRIBUTION）
    /// </summary>
    public class DistributionModel : BaseModel
    {
        public long? Id { get; set; }
        public string InsideNO { get; set; }
        /// <summary>
        /// Each row ties one waybill, by WayBillId and Number, to its share Amount, alongside the
        /// Weight and Volume that match the two Way options of StartDistributionModel.
        /// </summary>
        public long? WayBillId { get; set; }
        public string Number { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Volume { get; set; }
        public decimal? Amount { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 开始分摊
    /// </summary>
    public class StartDistributionModel : BaseModel
    {
        /// <summary>
        /// The container is identified by its number rather than an Id, as DistributionModel rows
        /// also do.
        /// </summary>
        public string InsideNO { get; set; }
        /// <summary>
        /// 分摊总金额
        /// </summary>
        public decimal? Amount { get; set; }
        /// <summary>
        /// 分摊方式：体积 / 重量
        /// </summary>
        public string Way { get; set; }
    }

    /// <summary>
    /// 柜子提货信息
    /// </summary>
    public class DeliverContainerModel : BaseModel
    {
        /// <summary>
        /// Pickup details are keyed by container number, and DeliverDate is a string.
        /// </summary>
        public string InsideNO { get; set; }
        public string DeliverDate { get; set; }
        public string DeliverAddress { get; set; }
        public string DeliverRemark { get; set; }
    }

    /// <summary>
    /// 迪派运单批量改地址
    /// </summary>
    public class BatchDiPaiOrderAddress : BaseModel
    {
    }
}
