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
        /// 通过类型（T_SAL_CONTAINER 的标志列：FISDECLARANT 报关，FISCLEARANCEPERSON 清关，FISDELIVER 派送）
        /// </summary>
        public string PassedType { get; set; }
    }
}
