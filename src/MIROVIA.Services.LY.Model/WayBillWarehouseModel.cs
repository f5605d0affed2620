namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单图片、文件与打包信息（T_BD_FILE，FORTABLE=T_SAL_WAYBILL）
    /// </summary>
    public class WaybillPhotoModel : BaseModel
    {
        /// <summary>
        /// 文件Id
        /// </summary>
        public long? Id { get; set; }
        public long? WayBillId { get; set; }
        /// <summary>
        /// 运单Id，逗号分隔（下载全部文件用）
        /// </summary>
        public string Ids { get; set; }
        /// <summary>
        /// 运单号
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// 类型：Inspection 验货图片，Pack 打包图片，File 运单文件
        /// </summary>
        public string Type { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// 文件地址（验货、打包时可逗号分隔多张）
        /// </summary>
        public string FileUrl { get; set; }
        /// <summary>
        /// 操作：删除 时删除文件，否则新增
        /// </summary>
        public string FormNO { get; set; }
        public long? PackagingTypeId { get; set; }
        public string PackagingTypeName { get; set; }
        public long? MaterialQualityId { get; set; }
        public string MaterialQualityName { get; set; }
        public string PackageNo { get; set; }
        public string PackedDate { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// Excel 导入
    /// </summary>
    public class ImportWayBillModel : BaseModel
    {
        /// <summary>
        /// 导入文件（相对于 ImportFilePath）
        /// </summary>
        public string FilePath { get; set; }
        public long? CreaterId { get; set; }
        /// <summary>
        /// 是否客服导入
        /// </summary>
        public bool IsCustServers { get; set; }
    }
}
