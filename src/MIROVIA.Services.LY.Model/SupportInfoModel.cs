namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 辅助资料
    /// </summary>
    public class SupportInfoModel : BaseModel
    {
        public long? Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// 辅助资料下拉
    /// </summary>
    public class SupportInfoDropDownModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string EName { get; set; }
    }
}
