namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 导入文件（导入目录 ImportFilePath 下的相对路径）
    /// </summary>
    public class ImportFilePath : BaseModel
    {
        public string FilePath { get; set; }
    }
}
