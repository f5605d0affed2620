namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 柜子通过/反通过（报关、清关、派送）
    /// </summary>
    public class PassedModel : BaseModel
    {
        /// <summary>
        /// 柜子Id，逗号分隔
        /// </summary>
        public string Ids { get; set; }
        /// <summary>
        /// 1 通过，0 反通过
        /// </summary>
        public int IsPassed { get; set; }
        /// <summary>
        /// 通过的字段（FISDECLARANT、FISCLEARANCEPERSON、FISDELIVER）
        /// </summary>
        public string PassedType { get; set; }
    }
}
