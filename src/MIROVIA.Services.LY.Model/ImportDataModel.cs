namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 导入数据（文件在 ImportFilePath 下）
    /// </summary>
    public class ImportDataModel : BaseModel
    {
        /// <summary>
        /// 上传文件的相对路径
        /// </summary>
        public string FilePath { get; set; }
    }
}
