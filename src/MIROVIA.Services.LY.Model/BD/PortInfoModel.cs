namespace MIROVIA.Services.LY.Model.BD
{
    /// <summary>
    /// 码头信息
    /// </summary>
    public class PortInfoModel : BaseModel
    {
        /// <summary>
        /// 码头ID
        /// </summary>
        public long? PortId { get; set; }
    }
}
