namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// Excel 导入（文件在 ImportFilePath 下）
    /// </summary>
    public class ImportWayBillModel : BaseModel
    {
        /// <summary>
        /// 上传文件的相对路径
        /// </summary>
        public string FilePath { get; set; }
        public long? CreaterId { get; set; }
    }
}
