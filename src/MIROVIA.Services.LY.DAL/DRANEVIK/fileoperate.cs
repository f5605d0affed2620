namespace MIROVIA.Services.LY.DAL.DRANEVIK
{
    /// <summary>
    /// 本地文件操作（同 JYWMS.fileoperate）
    /// </summary>
    public class fileoperate : JYWMS.fileoperate
    {
    }
}
