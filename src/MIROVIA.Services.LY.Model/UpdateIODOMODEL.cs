namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 修改运单 IO、DO 号
    /// </summary>
    public class UpdateIODOMODEL : BaseModel
    {
        /// <summary>
        /// 运单 Id，逗号分隔
        /// </summary>
        public string Ids { get; set; }
        /// <summary>
        /// IO 号
        /// </summary>
        public string IONo { get; set; }
        /// <summary>
        /// DO 号
        /// </summary>
        public string DONo { get; set; }
    }
}
