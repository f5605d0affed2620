namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 重置柜子单号
    /// </summary>
    public class RemoveNoModel : BaseModel
    {
        /// <summary>
        /// 柜子 Id，逗号分隔
        /// </summary>
        public string Ids { get; set; }
        /// <summary>
        /// 单号类型：提单、外部、IO、DO
        /// </summary>
        public string NoType { get; set; }
    }

    /// <summary>
    /// 重置运单 IO、DO 号
    /// </summary>
    public class RemoveIODOModel : BaseModel
    {
        /// <summary>
        /// 运单 Id，逗号分隔
        /// </summary>
        public string Ids { get; set; }
    }

}
