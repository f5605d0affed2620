namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 禁用/反禁用
    /// </summary>
    public class ForbiddenModel : BaseModel
    {
        /// <summary>
        /// Id，逗号分隔
        /// </summary>
        public string Ids { get; set; }
        /// <summary>
        /// 1 禁用，0 反禁用
        /// </summary>
        public int ForbidStatus { get; set; }
    }
}
