namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 柜子通过/反通过（报关、清关、派送）
    /// </summary>
    public class PassedModel : BaseModel
    {
        /// <summary>
        /// 柜子Id，多个以逗号分隔
        /// </summary>
        public string Ids { get; set; }
        /// <summary>
        /// 通过：1；反通过：0
        /// </summary>
        public int IsPassed { get; set; }
        /// <summary>
        /// 通过的字段（FISDECLARANT、FISCLEARANCEPERSON、FISDELIVER）
        /// </summary>
        public string PassedType { get; set; }
    }
}
