namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 导出出货单（T_SAL_SHIPPING）
    /// </summary>
    public class ExportShippingModel : BaseModel
    {
        /// <summary>
        /// 出货单Id，多个以逗号分隔
        /// </summary>
        public string Ids { get; set; }
    }
}
